/*
 * Holds a saved session as a record and stores it as JSON. DocumentStore.SaveAsync serializes any
 * value to a temporary file beside the target, then moves it over the target, retrying a few times
 * on certain file errors. LoadAsync reads a SessionDocument and accepts only schema version 1. It
 * checks the selections with PlanValidator, then checks the sheets, geometry and applied times,
 * throwing PlanException on any failure.
 */
namespace RenneRex.Core;

using System.Text.Json;

public sealed record SessionDocument(
    int SchemaVersion,
    SourceSnapshot Source,
    IReadOnlyList<SheetRecord> Sheets,
    IReadOnlyList<ToolPathRecord> Paths,
    IReadOnlyList<PathGeometry> Geometry,
    PlanSelection Original,
    PlanSelection Selection,
    DateTime CreatedUtc,
    bool IsDemo = false,
    IReadOnlyList<ToolPathRecord>? OriginalPaths = null,
    string NativeDocumentToken = "",
    IReadOnlyDictionary<string, double?>? AppliedTimes = null,
    bool Published = false,
    string ToolOrderSignature = "",
    string TimingBaselinePath = "",
    string TimingBaselineSha256 = "",
    string TimingPostPath = "",
    string TimingPostSha256 = "",
    CamTimingParameters? TimingParameters = null,
    IReadOnlyList<PlacementOutline>? PlacementOutlines = null);

public static class DocumentStore
{
    /// <summary>
    /// Shared by SaveAsync and LoadAsync, so property names match case-insensitively when read
    /// back.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        MaxDepth = 64,
        PropertyNameCaseInsensitive = true
    };

    public static async Task SaveAsync<T>(
        string file,
        T document,
        CancellationToken cancellation = default)
    {
        var fullPath = Path.GetFullPath(file);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        // The temporary file sits in the target's own folder, so the final move replaces the
        // target from the same directory.
        var tempPath = fullPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(
                tempPath, JsonSerializer.Serialize(document, Json), cancellation);
            // Gives five move attempts in all. Attempts 0 to 3 that hit a transient error wait
            // 100, 200, 400 and 800 ms. An error on attempt 4 propagates.
            for (var attempt = 0; ; attempt++)
            {
                cancellation.ThrowIfCancellationRequested();
                try
                {
                    File.Move(tempPath, fullPath, true);
                    return;
                }
                catch (Exception error) when (
                    attempt < 4 && TransientReplacementError(error))
                {
                    await Task.Delay(100 << attempt, cancellation);
                }
            }
        }
        finally
        {
            // Runs after success, failure or cancellation, so a failed write or move leaves no
            // temporary file behind.
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }

    /// <summary>
    /// Only an IOException or UnauthorizedAccessException counts, and only when the low 16 bits of
    /// its HResult are 5, 32 or 33.
    /// </summary>
    static bool TransientReplacementError(Exception error) =>
        (error is IOException or UnauthorizedAccessException) &&
        (error.HResult & 0xffff) is 5 or 32 or 33;

    public static async Task<SessionDocument> LoadAsync(
        string file,
        CancellationToken cancellation = default)
    {
        var data = JsonSerializer.Deserialize<SessionDocument>(
                       await File.ReadAllTextAsync(file, cancellation),
                       Json)
            ?? throw new PlanException("Project file is empty.");
        if (data.SchemaVersion != 1)
            throw new PlanException("Unsupported project schema.");
        PlanValidator.Validate(data.Paths, data.Selection);
        // When OriginalPaths is null, the original selection is checked against the current paths.
        PlanValidator.Validate(data.OriginalPaths ?? data.Paths, data.Original);
        // Sheet ids must be unique and not blank. Sizes must be finite and positive, origins
        // finite, and every path's SheetId must name an existing sheet.
        if (data.Sheets.Select(s => s.Id).Distinct().Count() != data.Sheets.Count ||
            data.Sheets.Any(s => string.IsNullOrWhiteSpace(s.Id) ||
                !double.IsFinite(s.WidthMm) || !double.IsFinite(s.HeightMm) ||
                s.WidthMm <= 0 || s.HeightMm <= 0 ||
                !double.IsFinite(s.OriginX) || !double.IsFinite(s.OriginY)) ||
            data.Paths.Any(p => !data.Sheets.Any(s => s.Id == p.SheetId)))
            throw new PlanException("Invalid sheet records in project.");
        // Each geometry entry must name a distinct existing path. A null CuttingRuns counts as
        // empty, and every contour and run point must be finite.
        if (data.Geometry.Select(g => g.PathId).Distinct().Count() != data.Geometry.Count ||
            data.Geometry.Any(g => !data.Paths.Any(p => p.Id == g.PathId) ||
                g.Contour.Concat(g.CuttingRuns?
                    .SelectMany(r => r) ?? Array.Empty<PointMm>())
                .Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y))))
            throw new PlanException("Project file is empty.");
        // A null dictionary passes. A null time value is allowed, but a non-null one must be
        // finite and at least zero.
        if (data.AppliedTimes?.Any(t => !data.Paths.Any(p => p.Id == t.Key) ||
            (t.Value.HasValue && (!double.IsFinite(t.Value.Value) || t.Value < 0)))
            ?? false)
            throw new PlanException("Invalid applied machine times in project.");
        return data;
    }
}
