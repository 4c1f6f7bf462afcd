/*
 * Publishes staged NC files onto their destination paths, keeping a backup directory and a JSON
 * journal, and puts earlier contents back if publishing fails. CommitAsync validates the file list
 * and copies the source and every existing destination into a fresh backup folder. It writes a
 * "prepared" manifest before anything is replaced. Each destination is then swapped in from a
 * temporary copy, with the journal updated after each one. On failure, replaced files are restored
 * or deleted in reverse order, and the journal records whether that worked.
 */
namespace RenneRex.Core;

public sealed record PublicationFile(string StagedPath, string DestinationPath);
public sealed record PublicationResult(string BackupDirectory, IReadOnlyList<string> PublishedFiles);

public static class Publication
{
    public static string ProjectNcDirectory(string ncRoot, string sourcePath)
    {
        // With ncRoot C:\nc and source C:\nc\Part\Part.dxf, the output C:\nc\Part is the source's
        // own folder, so it becomes C:\nc\Part NC.
        var output = Path.Combine(Path.GetFullPath(ncRoot), Path.GetFileNameWithoutExtension(sourcePath));
        if (string.Equals(Path.GetDirectoryName(Path.GetFullPath(sourcePath)), output, StringComparison.OrdinalIgnoreCase))
            output += " NC";
        return output;
    }

    public static async Task<PublicationResult> CommitAsync(SourceSnapshot source, IReadOnlyList<PublicationFile> files,
        string backupRoot, CancellationToken cancellation = default)
    {
        // If this call or the second one after the source backup throws, no destination has been
        // touched yet.
        await source.VerifySourceAsync(cancellation);
        // At least one file is required, and destinations must differ after full-path
        // normalization, ignoring case.
        if (files.Count == 0 || files.Select(f => Path.GetFullPath(f.DestinationPath)).Distinct(StringComparer.OrdinalIgnoreCase).Count() != files.Count)
            throw new PlanException("NcOutput");
        if (files.Any(f => !File.Exists(f.StagedPath) || new FileInfo(f.StagedPath).Length == 0))
            throw new PlanException("NcValidation");
        var stagedPaths = files.Select(f => Path.GetFullPath(f.StagedPath)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // No destination may overwrite a staged file or the source itself.
        if (files.Any(f => stagedPaths.Contains(Path.GetFullPath(f.DestinationPath)))
                || files.Any(f => string.Equals(Path.GetFullPath(f.DestinationPath), Path.GetFullPath(source.SourcePath), StringComparison.OrdinalIgnoreCase)))
            throw new PlanException("NcOutput");
        var stem = Path.GetFileNameWithoutExtension(source.SourcePath);
        // The folder name is the stem, a local timestamp to the second and 8 hex digits of a new
        // GUID, so two commits in the same second get separate folders.
        var backup = Path.Combine(Path.GetFullPath(backupRoot), stem + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(backup);
        var originals = new Dictionary<string, string?>();
        var sourceBackup = Path.Combine(backup, Path.GetFileName(source.SourcePath));
        File.Copy(source.SourcePath, sourceBackup, false);
        await source.VerifySourceAsync(cancellation);
        var replaced = new List<string>();
        var temporaries = new List<string>();
        foreach (var file in files)
        {
            var destination = Path.GetFullPath(file.DestinationPath);
            if (destination.StartsWith(backup + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new PlanException("NcOutput");
            string? backupPath = null;
            if (File.Exists(destination))
            {
                backupPath = Path.Combine(backup, Path.GetFileName(destination));
                // Destinations with the same file name in different folders would collide, so
                // later ones go into a file-N subfolder, with N being the count of entries
                // recorded so far.
                if (File.Exists(backupPath))
                {
                    var uniqueDirectory = Path.Combine(backup, "file-" + originals.Count);
                    Directory.CreateDirectory(uniqueDirectory);
                    backupPath = Path.Combine(uniqueDirectory, Path.GetFileName(destination));
                }
                File.Copy(destination, backupPath, false);
            }
            // A null backup marks a destination that did not exist, so rollback deletes it instead
            // of restoring it.
            originals.Add(destination, backupPath);
        }
        var journal = Path.Combine(backup, "manifest.json");
        await DocumentStore.SaveAsync(journal, new { status = "prepared", sourceWitness = source, originals, replacements = files }, cancellation);
        try
        {
            foreach (var file in files)
            {
                // Cancellation is honoured only between files, and journal writes pass None so
                // that a requested cancel cannot leave the record stale.
                cancellation.ThrowIfCancellationRequested();
                var destination = Path.GetFullPath(file.DestinationPath);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // The temporary sits beside the destination so that Replace or Move stays within
                // one folder.
                var temporary = destination + ".tmp." + Guid.NewGuid().ToString("N") + ".tmp";
                temporaries.Add(temporary);
                File.Copy(file.StagedPath, temporary, false);
                if (File.Exists(destination)) File.Replace(temporary, destination, null);
                else File.Move(temporary, destination);
                // Only destinations listed here are undone on rollback.
                replaced.Add(destination);
                await DocumentStore.SaveAsync(journal, new { status = "replacing", sourceWitness = source, originals, replaced }, CancellationToken.None);
            }
            await DocumentStore.SaveAsync(journal, new { status = "published", sourceWitness = source, originals, replaced }, CancellationToken.None);
            return new PublicationResult(backup, [.. replaced]);
        }
        catch (Exception failure)
        {
            var rollbackErrors = new List<Exception>();
            // Restores go through a fresh temporary copy so the backup file itself stays intact,
            // and each error is collected so one failure does not stop the rest.
            foreach (var path in Enumerable.Reverse(replaced.AsEnumerable()))
            {
                try
                {
                    var original = originals[path];
                    if (original is not null)
                    {
                        var temporary = path + ".rollback-" + Guid.NewGuid().ToString("N");
                        temporaries.Add(temporary);
                        File.Copy(original, temporary);
                        if (File.Exists(path)) File.Replace(temporary, path, null);
                        else File.Move(temporary, path);
                    }
                    else if (File.Exists(path)) File.Delete(path);
                }
                catch (Exception error) { rollbackErrors.Add(error); }
            }
            await DocumentStore.SaveAsync(journal,
                new { status = rollbackErrors.Count == 0 ? "recovered" : "recoveryRequired", sourceWitness = source, originals, replaced }, CancellationToken.None);
            // When rollback also failed, the original failure comes first in the
            // AggregateException; otherwise the original exception is rethrown unchanged.
            if (rollbackErrors.Count > 0) throw new AggregateException("recoveryRequired", [failure, .. rollbackErrors]);
            throw;
        }
        finally
        {
            // After a successful Replace or Move the temporary is already gone. Leftovers are
            // removed, and IO or access errors are ignored so cleanup cannot hide the real
            // outcome.
            foreach (var temporary in temporaries)
                try { if (File.Exists(temporary)) File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
