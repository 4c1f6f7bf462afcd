/*
 * Checks the file side of a session: splitting an NC program into one block per sheet and naming
 * the files, copying label sections from per-sheet sources into staged outputs, and publishing
 * staged files with backup and rollback. It also covers snapshotting the source drawing and saving
 * and loading a project. Refusals surface as PlanException, and its Code is compared where the
 * expected code is known. Fixtures supplies the temp folders and sample documents.
 */
using System.Text;
using System.Text.Json;
using static RenneRex.Core.Tests.Fixtures;

namespace RenneRex.Core.Tests;

public class FileTests
{
    [Fact]
    public void The_nc_program_splits_by_sheet_into_named_files()
    {
        // The leading % and the noise line fall outside every block and are dropped.
        string[] lines = ["%", "O1 (SHEET 1)", "G0 X0", "M30", "noise", "O2 (SHEET 2)", "G0 X5", "M30"];

        // The end marker is given as m30 yet ends blocks at M30, so markers match regardless of
        // letter case.
        var blocks = NcBlockSplitter.Split(lines, "O", "m30", 2);

        Assert.Equal(["O1 (SHEET 1)", "G0 X0", "M30"], blocks[0]);
        Assert.Equal(["O2 (SHEET 2)", "G0 X5", "M30"], blocks[1]);
        // The default name adds (A n) after the job name, while a given pattern replaces {n} with
        // the sheet number.
        Assert.Equal("job(A3).nc", NcBlockSplitter.FileName("job", 3, ".nc"));
        Assert.Equal("job_s12.tap", NcBlockSplitter.FileName("job", 12, ".tap", "_s{n}"));
    }

    [Fact]
    public void Splitting_refuses_wrong_counts_markers_and_suffixes()
    {
        string[] lines = ["O1", "G0", "O2", "G1"];

        // With only a start marker each block runs to the next start.
        Assert.Equal(2, NcBlockSplitter.Split(lines, "O", null, 2).Count);
        // Two blocks for three sheets is a count mismatch.
        Assert.Throws<PlanException>(() => NcBlockSplitter.Split(lines, "O", null, 3));
        // Blank markers give no block boundaries.
        Assert.Throws<PlanException>(() => NcBlockSplitter.Split(lines, " ", "", 1));
        // Sheet 0 is refused, and so are the suffix patterns {a}{b} and /{a}, neither of which
        // holds {n}.
        Assert.Throws<PlanException>(() => NcBlockSplitter.FileName("job", 0, ".nc"));
        Assert.Throws<PlanException>(() => NcBlockSplitter.FileName("job", 1, ".nc", "{a}{b}"));
        Assert.Throws<PlanException>(() => NcBlockSplitter.FileName("job", 1, ".nc", "/{a}"));
    }

    [Fact]
    public async Task Label_transfer_moves_each_sheet_label_into_its_target()
    {
        var folder = TempDirectory();
        var sources = new List<string>();
        var targets = new List<PublicationFile>();
        for (var sheet = 1; sheet <= 2; sheet++)
        {
            var source = Path.Combine(folder, $"job_s{sheet}.nc");
            // Each source holds its label between the [PARAMETRI01] line and %, with a CRLF line
            // end inside. Each staged target holds OLD in the same place and is published under
            // the job(A n) name.
            File.WriteAllText(source, $"G0\n[PARAMETRI01]\nLABEL {sheet}\r\n%\nM30\n");
            sources.Add(source);
            var staged = Path.Combine(folder, $"staged{sheet}.nc");
            File.WriteAllText(staged, "O1\n[PARAMETRI01]\nOLD\n%\nM30\n");
            targets.Add(new PublicationFile(staged, Path.Combine(folder, $"job(A{sheet}).nc")));
        }
        var profile = new NcLabelSettings(Enabled: true);

        // Replacements come back in sheet order, each paired with the target for that sheet.
        var replacements = await NcLabelTransfer.PrepareAsync(profile, sources, targets, 2);

        Assert.Equal([1, 2], replacements.Select(r => r.SheetNumber));
        // Only the label section changes: O1 and M30 stay, and the bytes, CR included, are
        // compared through Latin1.
        Assert.Equal("O1\n[PARAMETRI01]\nLABEL 2\r\n%\nM30\n", Encoding.Latin1.GetString(replacements[1].Content));
        Assert.Same(targets[1], replacements[1].Target);
        // The default profile is disabled and prepares nothing.
        Assert.Empty(await NcLabelTransfer.PrepareAsync(new NcLabelSettings(), sources, targets, 2));
    }

    [Fact]
    public async Task Label_transfer_refuses_bad_profiles_names_and_markers()
    {
        var profile = new NcLabelSettings(Enabled: true);
        // The match ignores the folder and the letter case, so Job_S3.NC gives 3.
        Assert.Equal(3, NcLabelTransfer.SheetNumber("/nc/Job_S3.NC", profile.SourceFilePattern));
        string Code(Action action) => Assert.Throws<PlanException>(action).Code;

        Assert.Equal(da.jg.bM(), Code(() => NcLabelTransfer.SheetNumber("job_s0.nc", profile.SourceFilePattern)));
        Assert.Equal(da.jg.bM(), Code(() => NcLabelTransfer.SheetNumber("job.nc", profile.SourceFilePattern)));
        // A pattern holding {plaka} twice, and a TargetEnd of [parametri01], both fail profile
        // validation.
        Assert.Equal(da.jg.bh(), Code(() => NcLabelTransfer.Validate(profile with { SourceFilePattern = "*{plaka}{plaka}" })));
        Assert.Equal(da.jg.bh(), Code(() => NcLabelTransfer.Validate(profile with { TargetEnd = "[parametri01]" })));
        var target = Encoding.Latin1.GetBytes("[PARAMETRI01]\nOLD\n%\n");
        // A source with no marker, an empty section or a NUL byte inside the section is refused,
        // each with its own code.
        Assert.Equal(da.jg.bn(), Code(() => NcLabelTransfer.Replace(Encoding.Latin1.GetBytes("no label\n"), target, profile)));
        Assert.Equal(da.jg.bO(), Code(() => NcLabelTransfer.Replace(Encoding.Latin1.GetBytes("[PARAMETRI01]\n%\n"), target, profile)));
        Assert.Equal(da.jg.bm(), Code(() => NcLabelTransfer.Replace(Encoding.Latin1.GetBytes("[PARAMETRI01]\n\0\n%\n"), target, profile)));
        // One source and no targets leave the counts unequal.
        var exception = await Assert.ThrowsAsync<PlanException>(() => NcLabelTransfer.PrepareAsync(profile, ["job_s1.nc"], [], 1));
        Assert.Equal(da.jg.cV(), exception.Code);
    }

    [Fact]
    public async Task Publication_backs_up_and_replaces_the_outputs()
    {
        var folder = TempDirectory();
        var snapshot = await Snapshot(folder);
        var output = Publication.ProjectNcDirectory(Path.Combine(folder, "nc"), snapshot.SourcePath);
        var destination = Path.Combine(output, "job(A1).nc");
        Directory.CreateDirectory(output);
        // The destination already holds old, so the commit must back it up before replacing it.
        File.WriteAllText(destination, "old");
        var staged = Path.Combine(folder, "staged.nc");
        File.WriteAllText(staged, "new");

        var result = await Publication.CommitAsync(snapshot, [new PublicationFile(staged, destination)], Path.Combine(folder, "backup"));

        // The backup holds the replaced file, a copy of job.ard and a manifest marked published.
        Assert.Equal([destination], result.PublishedFiles);
        Assert.Equal("new", File.ReadAllText(destination));
        Assert.Equal("old", File.ReadAllText(Path.Combine(result.BackupDirectory, "job(A1).nc")));
        Assert.True(File.Exists(Path.Combine(result.BackupDirectory, "job.ard")));
        Assert.Contains("published", File.ReadAllText(Path.Combine(result.BackupDirectory, "manifest.json")));
        // The NC folder name is the drawing's stem plus " NC" under the given base, whatever
        // folder the drawing sits in.
        Assert.Equal(Path.Combine(folder, "job NC"), Publication.ProjectNcDirectory(folder, Path.Combine(folder, "job", "job.ard")));
    }

    [Fact]
    public async Task Publication_rolls_back_when_a_replacement_fails()
    {
        var folder = TempDirectory();
        var snapshot = await Snapshot(folder);
        var first = Path.Combine(folder, "out", "a.nc");
        Directory.CreateDirectory(Path.GetDirectoryName(first)!);
        File.WriteAllText(first, "old");
        var blocker = Path.Combine(folder, "blocker");
        // blocker is a file, so writing b.nc beneath it fails with an IOException after a.nc comes
        // first in the list.
        File.WriteAllText(blocker, "a file where a folder must go");
        var staged = Path.Combine(folder, "staged.nc");
        File.WriteAllText(staged, "new");
        var backup = Path.Combine(folder, "backup");

        await Assert.ThrowsAnyAsync<IOException>(() => Publication.CommitAsync(snapshot,
            [new PublicationFile(staged, first), new PublicationFile(staged, Path.Combine(blocker, "b.nc"))], backup));

        // Rollback restores a.nc and marks the manifest, found anywhere under backup, as
        // recovered.
        Assert.Equal("old", File.ReadAllText(first));
        var manifest = Directory.GetFiles(backup, "manifest.json", SearchOption.AllDirectories).Single();
        Assert.Contains("recovered", File.ReadAllText(manifest));
        // Two entries for one destination are refused with NcOutput, and a missing staged file
        // with NcValidation.
        Assert.Equal("NcOutput", (await Assert.ThrowsAsync<PlanException>(() => Publication.CommitAsync(snapshot,
            [new PublicationFile(staged, first), new PublicationFile(staged, first)], backup))).Code);
        Assert.Equal("NcValidation", (await Assert.ThrowsAsync<PlanException>(() => Publication.CommitAsync(snapshot,
            [new PublicationFile(Path.Combine(folder, "missing.nc"), first)], backup))).Code);
    }

    [Fact]
    public async Task The_source_snapshot_copies_the_drawing_and_detects_a_change()
    {
        var folder = TempDirectory();
        var snapshot = await Snapshot(folder);

        // The working copy is a byte-for-byte copy that keeps the .ard extension.
        Assert.Equal(File.ReadAllBytes(snapshot.SourcePath), File.ReadAllBytes(snapshot.WorkingPath));
        Assert.Equal(".ard", Path.GetExtension(snapshot.WorkingPath));
        await snapshot.VerifySourceAsync();
        // Editing the source after the snapshot makes verification fail.
        File.WriteAllText(snapshot.SourcePath, "drawing, edited");
        await Assert.ThrowsAsync<PlanException>(() => snapshot.VerifySourceAsync());

        var other = Path.Combine(folder, "job.dxf");
        File.WriteAllText(other, "x");
        // A .dxf source and an empty .ard are both refused and add no file to the session folder,
        // so only the first snapshot's copy remains there.
        await Assert.ThrowsAsync<PlanException>(() => SourceSnapshot.CreateAsync(other, Path.Combine(folder, "session")));
        var empty = Path.Combine(folder, "empty.ard");
        File.WriteAllText(empty, "");
        await Assert.ThrowsAsync<PlanException>(() => SourceSnapshot.CreateAsync(empty, Path.Combine(folder, "session")));
        Assert.Single(Directory.GetFiles(Path.Combine(folder, "session")));
    }

    [Fact]
    public async Task A_project_saves_and_loads_and_bad_projects_are_refused()
    {
        var folder = TempDirectory();
        var file = Path.Combine(folder, "project.json");
        // The saved selection reverses the zigzag order and picks corner c2 for p1.
        var document = Document(Zigzag(), new PlanSelection(Zigzag().Select(p => p.Id).Reverse().ToArray(), new Dictionary<string, string> { ["p1"] = "c2" }));

        await DocumentStore.SaveAsync(file, document);
        var loaded = await DocumentStore.LoadAsync(file);

        Assert.Equal(document.Selection.Order, loaded.Selection.Order);
        Assert.Equal("c2", loaded.Selection.Starts["p1"]);
        Assert.Equal(document.Paths[3].Starts, loaded.Paths[3].Starts);
        // No .tmp file remains beside the project after saving.
        Assert.Empty(Directory.GetFiles(folder, "*.tmp"));

        // SaveAsync writes each of these bad documents without complaint. LoadAsync refuses schema
        // version 2, an empty sheet list, a negative applied time and an unknown original start.
        await DocumentStore.SaveAsync(file, document with { SchemaVersion = 2 });
        await Assert.ThrowsAsync<PlanException>(() => DocumentStore.LoadAsync(file));
        await DocumentStore.SaveAsync(file, document with { Sheets = [] });
        await Assert.ThrowsAsync<PlanException>(() => DocumentStore.LoadAsync(file));
        await DocumentStore.SaveAsync(file, document with { AppliedTimes = new Dictionary<string, double?> { ["p1"] = -1 } });
        await Assert.ThrowsAsync<PlanException>(() => DocumentStore.LoadAsync(file));
        // The JSON is edited as text so that OriginalStartId names a start id no path has.
        var json = JsonSerializer.Serialize(document, DocumentStore.Json).Replace("\"OriginalStartId\": \"original\"", "\"OriginalStartId\": \"gone\"");
        File.WriteAllText(file, json);
        await Assert.ThrowsAsync<PlanException>(() => DocumentStore.LoadAsync(file));
    }

    static async Task<SourceSnapshot> Snapshot(string folder)
    {
        // Writes job.ard with fixed contents and snapshots it into a session folder beside it.
        var source = Path.Combine(folder, "job.ard");
        File.WriteAllText(source, "drawing");
        return await SourceSnapshot.CreateAsync(source, Path.Combine(folder, "session"));
    }
}
