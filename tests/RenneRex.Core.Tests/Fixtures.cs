namespace RenneRex.Core.Tests;

/// <summary>Small session documents made of 10 mm square parts on one sheet.</summary>
static class Fixtures
{
    public static readonly SheetRecord Sheet = new("S1", "Sheet 1", 1000, 1000, 0, 0, 18);

    /// <summary>
    /// A closed square whose start may sit on any corner ("original" is the lower left); entry
    /// and exit lie on the start, as for a path without leads.
    /// </summary>
    public static ToolPathRecord Square(string id, double x, double y, string tool = "T1", string block = "B1",
        StartCapability capability = StartCapability.ClosedCandidates, string? placement = null, double? seconds = 10)
    {
        var corners = new[] { new PointMm(x, y), new PointMm(x + 10, y), new PointMm(x + 10, y + 10), new PointMm(x, y + 10) };
        var starts = corners.Take(capability == StartCapability.Fixed ? 1 : 4)
            .Select((c, i) => new StartOption(i == 0 ? "original" : "c" + i, c, c, c)).ToArray();
        return new ToolPathRecord(id, Sheet.Id, placement ?? "P-" + id, tool, block, "fp-" + id, capability, "original", starts, [], seconds);
    }

    public static PlanSelection Plan(params string[] order) => new(order, new Dictionary<string, string>());

    public static SessionDocument Document(IReadOnlyList<ToolPathRecord> paths, PlanSelection? selection = null, bool demo = true)
    {
        var original = Plan(paths.Select(p => p.Id).ToArray());
        var geometry = paths.Select(p => new PathGeometry(p.Id, p.Id, p.Starts.Select(s => s.Entry).ToArray())).ToArray();
        return new SessionDocument(1, new SourceSnapshot("job.ard", "copy.ard", "", 1), [Sheet], paths, geometry,
            original, selection ?? original, DateTime.UtcNow, demo);
    }

    /// <summary>Parts along one line in a deliberately wasteful order.</summary>
    public static ToolPathRecord[] Zigzag() =>
        new[] { 0, 400, 100, 500, 200, 600, 300, 700 }.Select((x, i) => Square("p" + i, x, 0)).ToArray();

    public static string TempDirectory()
    {
        var path = Path.Combine(Path.GetTempPath(), "rennerex-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
