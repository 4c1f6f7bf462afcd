/*
 * Checks the plan layer: manual reordering and first-start changes for sizing paths, time
 * estimates and export extensions, travel and native-time metrics, undo history, validator error
 * codes and order-only packets. Each test builds documents from the Fixtures squares and varies
 * them with record with-expressions.
 */
using static RenneRex.Core.Tests.Fixtures;

namespace RenneRex.Core.Tests;

public class PlanTests
{
    static SessionDocument Sizing(params ToolPathRecord[] paths) =>
        Document(paths.Select(p => p with { IsSizing = true }).ToArray());

    [Fact]
    public void Manual_sizing_reorders_sets_the_first_start_and_resets()
    {
        var document = Sizing(Square("a", 0, 0), Square("b", 100, 0), Square("c", 200, 0));

        // Named placements move to the front in the given order and the rest keep their old
        // relative order: c, then a, then b.
        var reordered = ManualSizing.Reorder(document, "S1", ["P-c", "P-a"]);
        Assert.Equal(["c", "a", "b"], reordered.Order);
        // After c, which ends at (200, 0), a starts at its corner nearest that exit.
        Assert.Equal("c1", reordered.Starts["a"]);

        // The later calls read the order from the document's selection, so the reordered plan is
        // stored first, which leaves c as the first path.
        document = document with { Selection = reordered };
        Assert.True(ManualSizing.CanChangeFirstStart(document, "S1"));
        var restarted = ManualSizing.SetFirstStart(document, "S1", "c2");
        Assert.Equal("c2", restarted.Starts["c"]);
        Assert.Equal(reordered.Order, restarted.Order);

        var reset = ManualSizing.Reset(document with { Selection = restarted }, "S1");
        Assert.Equal(["a", "b", "c"], reset.Order);
        Assert.Empty(reset.Starts);
    }

    [Fact]
    public void Manual_sizing_refuses_unknown_placements_and_fixed_first_starts()
    {
        var document = Sizing(Square("a", 0, 0, capability: StartCapability.Fixed), Square("b", 100, 0));

        // An unknown placement and a placement named twice are both refused.
        Assert.Throws<PlanException>(() => ManualSizing.Reorder(document, "S1", ["P-x"]));
        Assert.Throws<PlanException>(() => ManualSizing.Reorder(document, "S1", ["P-a", "P-a"]));
        // a is first and fixed, so no first start can be set, not even "original".
        Assert.False(ManualSizing.CanChangeFirstStart(document, "S1"));
        Assert.Throws<PlanException>(() => ManualSizing.SetFirstStart(document, "S1", "original"));
        Assert.Null(ManualSizing.First(document, "S2"));
    }

    [Fact]
    public void Time_estimate_follows_the_travel_and_the_export_extension_is_checked()
    {
        // Each square has 10 s of native time, 30 s in all, and the plan a, c, b covers 300 + 300
        // mm where a, b, c covers 600 + 300 mm.
        var document = Document([Square("a", 0, 0), Square("b", 600, 0), Square("c", 300, 0)], Plan("a", "c", "b"));
        var settings = new UserSettings(RapidMmPerMinute: 6000, ToolChangeSeconds: 8);

        // 300 mm less travel at 6000 mm/min takes 3 s off the 30 s of cutting.
        Assert.Equal(27, TimeEstimate.After(document, settings)!.Value, 6);
        Assert.Null(TimeEstimate.After(document with { IsDemo = false }, settings));
        Assert.Null(TimeEstimate.After(document with { Paths = document.Paths.Select(p => p with { NativeSeconds = null }).ToArray() }, settings));

        // The extension is trimmed and given a leading dot, and its case is kept.
        Assert.Equal(".nc", TimeEstimate.Extension("nc"));
        Assert.Equal(".TAP", TimeEstimate.Extension(" .TAP "));
        Assert.Throws<PlanException>(() => TimeEstimate.Extension("."));
        Assert.Throws<PlanException>(() => TimeEstimate.Extension("../x"));
    }

    [Fact]
    public void Time_estimate_charges_tool_changes()
    {
        // All three squares share one position, so only tool changes differ: a, b, c goes T1, T2,
        // T1, which is two changes, while a, c, b goes T1, T1, T2, which is one.
        var document = Document([Square("a", 0, 0), Square("b", 0, 0, "T2", "B2"), Square("c", 0, 0, "T1", "B3")],
            Plan("a", "b", "c"));
        var moved = document with { Paths = [document.Paths[0], document.Paths[2], document.Paths[1]], Selection = Plan("a", "c", "b") };
        var settings = new UserSettings(RapidMmPerMinute: 6000, ToolChangeSeconds: 8);

        Assert.Equal(2, TimeEstimate.ToolChanges(document.Paths, document.Selection));
        Assert.Equal(1, TimeEstimate.ToolChanges(moved.Paths, moved.Selection));
        // With the document's paths and selection as the original, one tool change fewer at 8 s
        // gives 30 − 8 = 22 s.
        Assert.Equal(30 - 8, TimeEstimate.After(moved with { OriginalPaths = document.Paths, Original = document.Selection }, settings)!.Value, 6);
    }

    [Fact]
    public void Plan_metrics_measure_travel_on_one_sheet_and_native_totals()
    {
        var paths = new[] { Square("a", 0, 0), Square("b", 100, 0), Square("c", 100, 50, "T2") with { SheetId = "S2" }, Square("d", 100, 80, "T2") with { SheetId = "S2" } };
        var plan = new PlanSelection(["a", "b", "c", "d"], new Dictionary<string, string> { ["a"] = "c1" });

        // 90 mm on S1 from a's chosen corner; the sheet change costs nothing; 30 mm on S2.
        Assert.Equal(120, PlanMetrics.Travel(paths, plan), 6);
        // On S2 alone, c at y 50 to d at y 80 is 30 mm; with T1 only, c and d drop out and the 90
        // mm on S1 is left.
        Assert.Equal(30, PlanMetrics.Travel(paths, plan, "S2"), 6);
        Assert.Equal(90, PlanMetrics.Travel(paths, plan, tool: "T1"), 6);
        // Four squares at 10 s each give 40; one missing native time makes the total null.
        Assert.Equal(40, PlanMetrics.NativeTotal(paths));
        Assert.Null(PlanMetrics.NativeTotal([paths[0], paths[1] with { NativeSeconds = null }]));
    }

    [Fact]
    public void Selection_history_undoes_copies_in_reverse()
    {
        var history = new SelectionHistory();
        var starts = new Dictionary<string, string> { ["a"] = "c1" };
        history.Push(new PlanSelection(["a", "b"], starts));
        history.Push(Plan("b", "a"));
        // Changing the dictionary after Push must not reach the stored plan, so the history keeps
        // its own copy of the starts.
        starts["a"] = "c2";

        Assert.Equal(["b", "a"], history.Undo()!.Order);
        var first = history.Undo()!;
        Assert.Equal("c1", first.Starts["a"]);
        Assert.False(history.CanUndo);
        Assert.Null(history.Undo());
    }

    [Fact]
    public void The_validator_refuses_plans_that_break_the_rules()
    {
        var paths = new[]
        {
            Square("a", 0, 0),
            Square("b", 50, 0) with { Prerequisites = ["a"] },
            Square("c", 100, 0, capability: StartCapability.Fixed),
            Square("d", 0, 0, "T2", "B2"),
        };
        // a comes before b as its prerequisite requires, c keeps its original start and every path
        // appears once, so this plan passes.
        PlanValidator.Validate(paths, Plan("a", "b", "c", "d"));

        string Code(IReadOnlyList<ToolPathRecord> baseline, PlanSelection plan) =>
            Assert.Throws<PlanException>(() => PlanValidator.Validate(baseline, plan)).Code;
        // A baseline with a repeated id, a plan missing a path and a plan with an unknown id all
        // fail as ProductionPlan.
        Assert.Equal("ProductionPlan", Code([paths[0], paths[0]], Plan("a", "a")));
        Assert.Equal("ProductionPlan", Code(paths, Plan("a", "b", "c")));
        Assert.Equal("ProductionPlan", Code(paths, Plan("a", "b", "c", "x")));
        // Running b before its prerequisite a, or giving the fixed c a start, fails as PathOrder.
        Assert.Equal("PathOrder", Code(paths, Plan("b", "a", "c", "d")));
        Assert.Equal("ProductionPlan", Code(paths, Plan("a", "b", "d", "c")));
        Assert.Equal("PathOrder", Code(paths, new PlanSelection(["a", "b", "c", "d"], new Dictionary<string, string> { ["c"] = "c1" })));
        // A start name that is not among a's options fails as ProductionPlan, and a negative
        // native time fails as Timing.
        Assert.Equal("ProductionPlan", Code(paths, new PlanSelection(["a", "b", "c", "d"], new Dictionary<string, string> { ["a"] = "none" })));
        Assert.Equal("Timing", Code([paths[0] with { NativeSeconds = -1 }], Plan("a")));
    }

    [Fact]
    public void Order_only_packets_stay_whole_and_need_a_packet()
    {
        var paths = new[]
        {
            Square("a", 0, 0) with { OrderOnly = true, PacketId = "k" },
            Square("b", 50, 0) with { OrderOnly = true, PacketId = "k" },
            Square("c", 100, 0),
        };
        Assert.Single(MachiningPackets.Groups(paths));
        PlanValidator.Validate(paths, Plan("a", "b", "c"));

        Assert.Equal("PathOrder", Assert.Throws<PlanException>(() => PlanValidator.Validate(paths, Plan("b", "a", "c"))).Code);
        Assert.Equal("PathOrder", Assert.Throws<PlanException>(() => PlanValidator.Validate(paths, Plan("a", "c", "b"))).Code);
        // A blank packet id and the same path listed twice are both refused with the code that
        // da.jg.bA() returns.
        var unnamed = paths.Select(p => p with { PacketId = "" }).ToArray();
        Assert.Equal(da.jg.bA(), Assert.Throws<PlanException>(() => MachiningPackets.Groups(unnamed)).Code);
        var repeated = new[] { paths[0], paths[0] };
        Assert.Equal(da.jg.bA(), Assert.Throws<PlanException>(() => MachiningPackets.Groups(repeated)).Code);
    }
}
