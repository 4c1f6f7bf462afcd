/*
 * Applies a chosen tool-path order and start points to an open CAM drawing, then checks the result
 * against the expected document. CapturePreparedSnapshot records a hashed copy of the drawing
 * beside the working file. ReopenStagedDrawing parks the current drawing and reopens a saved file
 * in its place. Apply sends the order and starts to the "DegisiklikleriUygula" script, and
 * VerifySavedAsync reloads a saved file and runs VerifyApplied and SameContour on its exported
 * data. The drawing, workingFile and the prepared* fields are state shared by these methods.
 */
using System.Text.Json;
using RenneRex.Core;

namespace RenneRex.AlphaCam;

public sealed partial class RenneRexSession : IAlphaCamSession, IDisposable
{
    void CapturePreparedSnapshot()
    {
        // The copy gets a random name in the working file's folder, so it never overwrites an
        // earlier one; the stored hash is taken from this copy, not from workingFile.
        var temporary = Path.Combine(Path.GetDirectoryName(workingFile)!, "prepared-" + Guid.NewGuid().ToString("N") + ".ard");
        drawing!.SaveAs(temporary);
        drawing!.SaveAs(workingFile);
        preparedWorkingPath = workingFile;
        preparedFilePath = temporary;
        preparedFileHash = FileHash(temporary);
    }

    void ReopenStagedDrawing(string savedFile, string parkingFile)
    {
        drawing!.SaveAs(parkingFile);
        // Runs the module's "Bitir" routine before the drawing is released. workingFile is
        // switched before the open is checked, so a null open leaves it pointing at savedFile.
        app!.Run(Module + "Bitir");
        ReleaseDrawing();
        workingFile = savedFile;
        drawing = app!.OpenTempDrawing(savedFile);
        if (drawing == null) throw new PlanException("WrongDrawing");
    }

    /// <summary>
    /// The native path at position i must match the path whose id sits at position i of
    /// Selection.Order. Tool, placement, sheet, fingerprint, start entry and exit (within 0.001)
    /// and contour must all agree. On success it returns each path's native seconds keyed by its
    /// original id.
    /// </summary>
    private static IReadOnlyDictionary<string, double?> VerifyApplied(SessionDocument expected, JsonElement actual)
    {
        var native = Map(actual, expected.Source);
        if (native.Paths.Count != expected.Paths.Count)
            throw new PlanException("PathSetMismatch");
        var before = expected.Paths.ToDictionary(p => p.Id);
        var beforeGeometry = expected.Geometry.ToDictionary(g => g.PathId);
        var after = native.Geometry.ToDictionary(g => g.PathId);
        var observed = new Dictionary<string, double?>();
        for (var index = 0; index < native.Paths.Count; index++)
        {
            var original = before[expected.Selection.Order[index]];
            var candidate = native.Paths[index];
            if (original.ToolIdentity != candidate.ToolIdentity || original.PlacementId != candidate.PlacementId || original.SheetId != candidate.SheetId || original.MachiningFingerprint != candidate.MachiningFingerprint)
                throw new PlanException("NativeVerificationFailed");
            // Uses the selected start, or the original start when the selection has none; Single
            // throws when zero or several starts carry that id.
            var expectedStart = original.Starts.Single(s => s.Id == expected.Selection.Starts.GetValueOrDefault(original.Id, original.OriginalStartId));
            // After applying, the native side's own original start is the one now programmed.
            var actualStart = candidate.Starts.Single(s => s.Id == candidate.OriginalStartId);
            if (PlanMetrics.Distance(expectedStart.Entry, actualStart.Entry) > 0.001 || PlanMetrics.Distance(expectedStart.Exit, actualStart.Exit) > 0.001)
                throw new PlanException("NativeVerificationFailed");
            // Closed-candidate contours match up to rotation. Open-ended paths started at
            // "reverse" are compared against the reversed before-contour.
            if (!SameContour(beforeGeometry[original.Id].Contour, after[candidate.Id].Contour,
                original.StartCapability == StartCapability.ClosedCandidates,
                original.StartCapability == StartCapability.OpenEnds && expectedStart.Id == "reverse"))
                throw new PlanException("NativeVerificationFailed");
            observed.Add(original.Id, candidate.NativeSeconds);
        }
        return observed;
    }

    private static bool SameContour(IReadOnlyList<PointMm> before, IReadOnlyList<PointMm> after, bool cyclic, bool reverse)
    {
        // Drops points within 0.001 of the previous one, and on closed contours drops a closing
        // duplicate of the first point. It then repeatedly removes forward-running collinear
        // vertices. Example: the open contour (0,0),(1,0),(2,0) gives a dot product of 1 and an
        // area of 0 at index 1, leaving (0,0),(2,0).
        static PointMm[] Normalize(IReadOnlyList<PointMm> input, bool closed)
        {
            var values = new List<PointMm>();
            foreach (var point in input)
                if (values.Count == 0 || PlanMetrics.Distance(values[^1], point) > 0.001)
                    values.Add(point);
            if (closed && values.Count > 1 && PlanMetrics.Distance(values[0], values[^1]) <= 0.001)
                values.RemoveAt(values.Count - 1);
            var changed = true;
            while (changed)
            {
                changed = false;
                // Open contours skip the first and last index, so their endpoints stay; the loop
                // stops at three points.
                for (var index = closed ? 0 : 1; index < (closed ? values.Count : values.Count - 1) && values.Count > 2; index++)
                {
                    var previous = values[(index - 1 + values.Count) % values.Count];
                    var current = values[index];
                    var next = values[(index + 1) % values.Count];
                    var dx1 = current.X - previous.X; var dy1 = current.Y - previous.Y; var dx2 = next.X - current.X; var dy2 = next.Y - current.Y;
                    // A vertex where the path turns back (dot product ≤ 0) is kept, even when it
                    // is collinear.
                    if (dx1 * dx2 + dy1 * dy2 <= 0) continue;
                    var area = Math.Abs(dx1 * dy2 - dy1 * dx2);
                    if (area <= 1e-6 * Math.Sqrt((dx1 * dx1 + dy1 * dy1) * (dx2 * dx2 + dy2 * dy2)))
                    { values.RemoveAt(index); changed = true; break; }
                }
            }
            return values.ToArray();
        }
        var left = Normalize(before, cyclic);
        var right = Normalize(after, cyclic);
        if (left.Length != right.Length) return false;
        if (left.Length == 0) return true;
        if (reverse) Array.Reverse(left);
        // Cyclic contours try every rotation offset; open ones are compared only at offset 0.
        for (var offset = 0; offset < (cyclic ? left.Length : 1); offset++)
            if (left.Select((p, i) => PlanMetrics.Distance(p, right[(i + offset) % right.Length]) <= 0.001).All(equal => equal))
                return true;
        return false;
    }

    public async Task VerifySavedAsync(SessionDocument expected, string savedFile, CancellationToken cancellation = default)
    {
        await Invoke(() =>
        {
            if (app is null) throw new PlanException("CamDisconnected");
            EnsureBridge();
            ReleaseDrawing();
            workingFile = Path.GetFullPath(savedFile);
            drawing = app!.OpenTempDrawing(workingFile);
            // The exported data is only checked; a mismatch surfaces as a PlanException.
            // workingFile stays on the saved file afterwards.
            VerifyApplied(expected, Run("VerileriAktar", "", cancellation));
            return true;
        }, cancellation);
    }

    void Apply(SessionDocument document, CancellationToken cancellation)
    {
        // Rows are looked up by each path's position in document.Paths, so the payload's "Yollar"
        // is taken to be in that order.
        var rows = payload.GetProperty("Yollar").EnumerateArray().ToArray();
        var index = document.Paths.Select((p, i) => (p.Id, i)).ToDictionary(x => x.Id, x => x.i);
        var selected = document.Selection.Order.Select(id =>
        {
            var item = document.Paths[index[id]]; var row = rows[index[id]]; var summary = row.GetProperty("Ozet");
            var programmed = item.Starts.Single(s => s.Id == item.OriginalStartId);
            var chosen = item.Starts.Single(s => s.Id == (document.Selection.Starts.GetValueOrDefault(id) ?? item.OriginalStartId));
            // Fixed paths send NO_CHANGE. Other paths send a non-empty StartPreference, or else
            // OPEN_END for open ends and CORNER otherwise.
            var change = item.StartCapability == StartCapability.Fixed ? "NO_CHANGE" :
                item.StartPreference.Length > 0 ? item.StartPreference : item.StartCapability == StartCapability.OpenEnds ? "OPEN_END" : "CORNER";
            var replacements = item.Starts.Select(start => start.Position ?? start.Entry);
            // Entry comes from the chosen start, while Exit comes from the programmed start.
            return new { Id = id, Index = index[id], Operation = row.GetProperty("Operasyon").GetInt32(), Tool = row.GetProperty("Takim").GetString()!,
                Fixed = row.GetProperty("SabitSiraDestekli").GetBoolean(), Change = change, replacements,
                Start = summary.GetProperty("Baslangic"), Entry = chosen.Position ?? chosen.Entry, Exit = programmed.Exit, Reversed = false };
        }).ToArray();
        // Index is the path's position in document.Paths. With Paths a,b and Order b,a, b has
        // Index 1 and Order[1] is a, so b counts as changed.
        var changed = selected.Where(path => document.Selection.Order[path.Index] != path.Id ||
            document.Selection.Starts.GetValueOrDefault(path.Id, document.Paths[path.Index].OriginalStartId) != document.Paths[path.Index].OriginalStartId).ToArray();
        var request = new
        {
            IslemSayisi = 3,
            YollarSayisi = rows.Length,
            Hedef = workingFile,
            Secim = document.Selection.Order.Select(id => index[id]),
            Degisenler = changed,
            Links = new[] { selected },
            SecilselDegistir = !document.Selection.Order.SequenceEqual(document.Paths.Select(p => p.Id))
        };
        var response = Run("DegisiklikleriUygula", JsonSerializer.Serialize(request, DocumentStore.Json), cancellation);
        // Any response that does not confirm the order is reported as an unsupported start.
        if (!response.GetProperty("SiraDogrulandi").GetBoolean())
            throw new PlanException("UnsupportedStart");
    }
}
