/*
 * Exercises route optimisation through two entry points: RouteSearch.Run, on a document or on
 * paths with a plan, and KesimOptimizasyonu.Hesapla, on input built by CoverRouteAdapter.Build,
 * whose plan is read back with CoverRouteAdapter.ReadPlan. The tests check that travel shrinks,
 * that returned plans still pass PlanValidator, and that a seed makes runs repeatable. They also
 * check that fixed starts, order-only packets, open-path reversal and cancellation are honoured.
 */
using RenneRex.Core.CoverEngine;
using static RenneRex.Core.Tests.Fixtures;

namespace RenneRex.Core.Tests;

public class RouteSearchTests
{
    [Fact]
    public void Optimising_a_session_document_shortens_a_wasteful_order()
    {
        var document = Document(Zigzag());
        var progress = new List<SearchProgress>();

        var result = RouteSearch.Run(document, TimeSpan.FromSeconds(10), new Progress(progress.Add));

        // BeforeMm equals the travel of the document's current selection, and AfterMm is
        // re-measured from the returned plan, so the search reports the same metric that
        // PlanMetrics computes.
        Assert.Equal(PlanMetrics.Travel(document.Paths, document.Selection), result.BeforeMm);
        Assert.True(result.AfterMm < result.BeforeMm / 2, $"{result.BeforeMm} -> {result.AfterMm}");
        Assert.Equal(result.AfterMm, PlanMetrics.Travel(document.Paths, result.Plan), 6);
        PlanValidator.Validate(document.Paths, result.Plan);
        Assert.NotEmpty(progress);
    }

    [Fact]
    public void The_plain_search_shortens_the_order_and_refuses_a_negative_budget()
    {
        var paths = Zigzag();
        var plan = Plan(paths.Select(p => p.Id).ToArray());

        var result = RouteSearch.Run(paths, plan, TimeSpan.FromSeconds(0.5));

        Assert.True(result.AfterMm < result.BeforeMm / 2);
        PlanValidator.Validate(paths, result.Plan);
        // A negative budget is refused, with the AppText budget message as the error code.
        var error = Assert.Throws<PlanException>(() => RouteSearch.Run(paths, plan, TimeSpan.FromSeconds(-1)));
        Assert.Equal(AppText.Get(AppText.BudgetNegative), error.Code);
    }

    [Fact]
    public void The_optimiser_is_repeatable_and_never_lengthens_a_block()
    {
        var document = Document(Zigzag());
        // default fills the cancellation-token argument, and the last argument is the seed.
        KesimOptimizasyonSonucu Run(int seed) =>
            KesimOptimizasyonu.Hesapla(CoverRouteAdapter.Build(document), TimeSpan.FromSeconds(10), null, default, seed);

        var first = Run(7);
        var second = Run(7);

        // Two runs with seed 7 must give plans with the same order and starts.
        Assert.Equal(CoverRouteAdapter.ReadPlan(document, first.Belge), CoverRouteAdapter.ReadPlan(document, second.Belge), PlanComparer.Instance);
        Assert.True(first.SonraMm < first.OnceMm);
        // The zigzag forms a single group, and that group is changed.
        Assert.Equal(1, first.GrupSayisi);
        Assert.Equal(1, first.DegisenGrup);
        Assert.True(first.Deneme > 0);

        // An order that is already the shortest comes back unchanged.
        var best = Document(new[] { 0, 100, 200, 300 }.Select((x, i) => Square("q" + i, x, 0, capability: StartCapability.Fixed)).ToArray());
        var again = KesimOptimizasyonu.Hesapla(CoverRouteAdapter.Build(best), TimeSpan.FromSeconds(10), null, default, 1);
        // No group changes, and travel may not grow.
        Assert.Equal(0, again.DegisenGrup);
        Assert.True(again.SonraMm <= again.OnceMm);
        Assert.Equal(best.Selection.Order, CoverRouteAdapter.ReadPlan(best, again.Belge).Order);
    }

    [Fact]
    public void The_optimiser_keeps_fixed_starts_and_order_only_packets()
    {
        // p1 and p2 form an order-only packet that must stay together and in order; p3 is fixed.
        var paths = new[]
        {
            Square("p0", 0, 0),
            Square("p1", 600, 0, capability: StartCapability.Fixed) with { OrderOnly = true, PacketId = "k", StartPreference = "NO_CHANGE" },
            Square("p2", 20, 0, capability: StartCapability.Fixed) with { OrderOnly = true, PacketId = "k", StartPreference = "NO_CHANGE" },
            Square("p3", 300, 0, capability: StartCapability.Fixed),
            Square("p4", 610, 0),
        };
        var document = Document(paths);

        var result = RouteSearch.Run(document, TimeSpan.FromSeconds(10));

        var order = result.Plan.Order.ToList();
        // p2 must come directly after p1, and p3 must keep its original start, either by having no
        // entry or by an explicit "original".
        Assert.Equal(order.IndexOf("p1") + 1, order.IndexOf("p2"));
        Assert.Equal("original", result.Plan.Starts.GetValueOrDefault("p3", "original"));
        Assert.True(result.AfterMm < result.BeforeMm);
        PlanValidator.Validate(paths, result.Plan);
    }

    [Fact]
    public void The_optimiser_reverses_an_open_path_when_that_is_shorter()
    {
        // The line runs from x 100 to x 20, between a at 0 and c at 110; reversed, it enters at 20
        // and leaves at 100, so each end is nearer its neighbour.
        PointMm entry = new(100, 0), exit = new(20, 0);
        var line = new ToolPathRecord("line", Sheet.Id, "P-line", "T1", "B1", "fp-line", StartCapability.OpenEnds, "original",
            [new StartOption("original", entry, exit, entry), new StartOption("reverse", exit, entry, exit)], [], 10);
        var paths = new[] { Square("a", 0, 0, capability: StartCapability.Fixed), line, Square("c", 110, 0, capability: StartCapability.Fixed) };
        var document = Document(paths) with { Geometry = [new PathGeometry("line", "line", [entry, new PointMm(60, 0), exit])] };

        var result = RouteSearch.Run(document, TimeSpan.FromSeconds(10));

        Assert.Equal(["a", "line", "c"], result.Plan.Order);
        Assert.Equal("reverse", result.Plan.Starts["line"]);
        Assert.Equal(30, result.AfterMm, 6);
    }

    [Fact]
    public void The_optimiser_throws_on_cancellation()
    {
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        var belge = CoverRouteAdapter.Build(Document(Zigzag()));

        // A token cancelled before the call must stop Hesapla with OperationCanceledException or a
        // subtype of it.
        Assert.ThrowsAny<OperationCanceledException>(() => KesimOptimizasyonu.Hesapla(belge, TimeSpan.FromSeconds(10), null, cancelled.Token, 1));
    }

    /// <summary>
    /// Calls the delegate directly on whichever thread reports, unlike Progress&lt;T&gt;, which
    /// posts to a captured synchronization context or the thread pool.
    /// </summary>
    sealed class Progress(Action<SearchProgress> report) : IProgress<SearchProgress>
    {
        public void Report(SearchProgress value) => report(value);
    }
}

/// <summary>Compares plans by their order and starts.</summary>
sealed class PlanComparer : IEqualityComparer<PlanSelection>
{
    public static readonly PlanComparer Instance = new();
    /// <summary>
    /// Starts are sorted by key before comparing, so dictionaries holding the same pairs in a
    /// different enumeration order still match.
    /// </summary>
    public bool Equals(PlanSelection? a, PlanSelection? b) =>
        a!.Order.SequenceEqual(b!.Order) && a.Starts.OrderBy(s => s.Key).SequenceEqual(b.Starts.OrderBy(s => s.Key));
    /// <summary>
    /// Plans that are equal under Equals share an order length, so the hash stays consistent,
    /// though unequal plans of the same length collide.
    /// </summary>
    public int GetHashCode(PlanSelection plan) => plan.Order.Count;
}
