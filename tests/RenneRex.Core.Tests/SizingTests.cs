/*
 * Checks which paths SizingRecognition.Apply marks as sizing: paths already flagged, and through
 * cuts whose offset ring matches a placement outline. Leftover XY stock, a shallow final depth, a
 * different provider, two tools on one outline, or a tool missing from the rules each prevent the
 * mark.
 */
using static RenneRex.Core.Tests.Fixtures;

namespace RenneRex.Core.Tests;

public class SizingTests
{
    static readonly PointMm[] Outline = [new(0, 0), new(100, 0), new(100, 100), new(0, 100)];
    /// <summary>
    /// The outline grown by 3 mm on each side, which is half of the 6 mm bit.
    /// </summary>
    static readonly PointMm[] Offset = [new(-3, -3), new(103, -3), new(103, 103), new(-3, 103)];

    // A through cut with a 6 mm bit around the part, reaching the sheet underside.
    static SizingEvidence Cut(double xyStock = 0, double finalDepth = 0) =>
        new(true, -1, 1, 18, finalDepth, 6, 0, xyStock, 0, false, Offset);

    [Fact]
    public void Sizing_recognition_accepts_explicit_rows_and_cuts_around_the_outline()
    {
        var paths = new[]
        {
            Square("explicit", 0, 0, placement: "A") with { IsSizing = true },
            Square("cut", 200, 0, placement: "B") with { Sizing = Cut() },
            Square("stock", 400, 0, placement: "C") with { Sizing = Cut(xyStock: 1) },
            Square("shallow", 600, 0, placement: "D") with { Sizing = Cut(finalDepth: 1) },
            Square("stale", 800, 0, placement: "E") with { IsSizing = true, SizingProvider = "other" },
        };
        // Outlines exist only for B to E; the explicit row needs none.
        var outlines = new[] { "B", "C", "D", "E" }.Select(p => new PlacementOutline(p, Outline, "tekhna.placement_outline.v1")).ToArray();
        var document = Document(paths) with { PlacementOutlines = outlines };

        var result = SizingRecognition.Apply(document, []);

        // stock leaves 1 mm in XY, shallow ends at final depth 1 instead of 0, and stale loses its
        // flag because its SizingProvider differs.
        Assert.Equal(["explicit", "cut"], result.Paths.Where(p => p.IsSizing).Select(p => p.Id));
    }

    [Fact]
    public void Sizing_recognition_refuses_ambiguous_groups_and_unproven_tools()
    {
        // Two tools cut the same outline: the placement is ambiguous and nothing is marked.
        var twice = new[]
        {
            Square("a", 0, 0, "T1|0|0", "B1", placement: "A") with { Sizing = Cut() },
            Square("b", 0, 0, "T2", "B2", placement: "A") with { Sizing = Cut() },
        };
        var outline = new PlacementOutline("A", Outline, "tekhna.placement_outline.v1");
        Assert.DoesNotContain(SizingRecognition.Apply(Document(twice) with { PlacementOutlines = [outline] }, []).Paths, p => p.IsSizing);

        // An outline from another provider needs the tool among the sizing tools.
        var once = Document([twice[0]]) with { PlacementOutlines = [outline with { Provider = "manual" }] };
        Assert.DoesNotContain(SizingRecognition.Apply(once, []).Paths, p => p.IsSizing);
        // Adding a ToolRule for T1 makes the same path sizing.
        Assert.Contains(SizingRecognition.Apply(once, [new ToolRule("T1", 0, 0, 1)]).Paths, p => p.IsSizing);
    }
}
