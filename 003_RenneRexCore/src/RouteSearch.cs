/*
 * Searches for a cutting order and per-path start points that shorten tool travel while keeping
 * the plan valid. The document overload hands the work to the cover engine and keeps its plan only
 * if it is no longer than the current one. The list overload runs its own time-boxed search on the
 * current order: a start-point pass on the whole order, a greedy reorder inside each block, every
 * ordering of blocks with two to seven paths, then random swaps in larger blocks. Each candidate
 * is validated and scored by travel, and only a shorter plan replaces the best one.
 */
using System.Diagnostics;
using RenneRex.Core.CoverEngine;

namespace RenneRex.Core;

public static class RouteSearch
{
    public static SearchResult Run(SessionDocument document, TimeSpan budget, IProgress<SearchProgress>? progress = null, CancellationToken cancellation = default)
    {
        PlanValidator.Validate(document.Paths, document.Selection);
        cancellation.ThrowIfCancellationRequested();
        // The wrapper turns cover-engine progress into SearchProgress so callers see the same
        // progress type from both overloads.
        var cover = CoverRouteAdapter.Build(document); var coverProgress = new CoverProgress(progress); var coverResult = KesimOptimizasyonu.Hesapla(cover, budget, coverProgress, cancellation, 1729);
        var selection = CoverRouteAdapter.ReadPlan(document, coverResult.Belge); PlanValidator.Validate(document.Paths, selection);
        var initial = PlanMetrics.Travel(document.Paths, document.Selection); var score = PlanMetrics.Travel(document.Paths, selection);
        // The 1e-6 tolerance stops rounding noise from discarding the engine's plan; a longer
        // result falls back to the caller's selection, so the score never rises above the initial
        // travel.
        if (score > initial + 1e-6) { selection = document.Selection; score = initial; }
        return new SearchResult(selection, initial, score, coverResult.Deneme, coverResult.IsciSayisi);
    }

    public static SearchResult Run(IReadOnlyList<ToolPathRecord> paths, PlanSelection current, TimeSpan budget, IProgress<SearchProgress>? progress = null, CancellationToken cancellation = default)
    {
        if (budget < TimeSpan.Zero) throw new PlanException(AppText.Get(AppText.BudgetNegative));
        PlanValidator.Validate(paths, current); var stopwatch = Stopwatch.StartNew();
        // The order and starts are copied, so later swaps on best never touch the caller's
        // selection.
        var best = new PlanSelection(current.Order.ToArray(), new Dictionary<string, string>(current.Starts));
        var before = PlanMetrics.Travel(paths, best); var score = before; long trials = 0;
        var index = paths.ToDictionary(p => p.Id); var random = new Random(1729);
        // Blocks keep the order in which their first path appears, and each block lists its ids in
        // current order.
        var blocks = current.Order.GroupBy(id => index[id].BlockId).Select(g => g.ToArray()).ToArray();
        // Progress is throttled: unless forced, a report is sent at most once every 0.25 seconds
        // of elapsed time.
        double nextReport = 0; void Report(bool force = false) { if (force || stopwatch.Elapsed.TotalSeconds >= nextReport) { nextReport = stopwatch.Elapsed.TotalSeconds + 0.25; progress?.Report(new SearchProgress(stopwatch.Elapsed.TotalSeconds, trials, before, score, 1)); } }
        bool Expired() { Report(); return stopwatch.Elapsed >= budget; }
        // Bir blok sırasını değerlendirir; geçerliyse başlangıçları iyileştirip en iyi rotayla karşılaştırır.
        void TryBlock(string[] blockOrder, bool full = false)
        {
            var blockId = index[blockOrder[0]].BlockId;
            var cursor = 0;
            // In the non-full case, each slot of the best order that belongs to this block takes
            // the next id from blockOrder. For example, best A1 X A2 with blockOrder A2 A1 gives
            // A2 X A1, so paths of other blocks stay where they are.
            var order = full ? blockOrder : best.Order.Select(id => index[id].BlockId == blockId ? blockOrder[cursor++] : id).ToArray();
            // The order is checked with the old starts first, so an invalid order counts as a
            // trial but costs no start optimisation.
            try { PlanValidator.Validate(paths, new PlanSelection(order, best.Starts)); }
            catch (PlanException) { trials++; return; }
            var starts = OptimizeStarts(paths, order, cancellation, Expired);
            if (starts is null) return;
            var candidate = new PlanSelection(order, starts); trials++; try { PlanValidator.Validate(paths, candidate); } catch (PlanException) { return; }
            var travel = PlanMetrics.Travel(paths, candidate);
            if (travel + 1e-6 < score) { best = candidate; score = travel; }
        }
        void Permute(string[] order, int depth)
        {
            cancellation.ThrowIfCancellationRequested(); Report();
            if (stopwatch.Elapsed >= budget) return;
            if (depth == order.Length) { TryBlock(order); return; }
            for (int i = depth; i < order.Length; i++)
            {
                (order[depth], order[i]) = (order[i], order[depth]);
                Permute(order, depth + 1);
                (order[depth], order[i]) = (order[i], order[depth]);
            }
        }
        Report(true);
        // The first pass keeps the order and only re-chooses start points.
        if (best.Order.Count > 0) TryBlock(best.Order.ToArray(), true);
        foreach (var block in blocks.Where(b => b.Length > 1))
        {
            // Only paths before the block's first member count as already cut, so a path is ready
            // once all its prerequisites are among those or among the paths already placed.
            var goal = block.ToHashSet(); var order = new List<string>(); var done = best.Order.TakeWhile(id => id != block[0]).ToHashSet(); PointMm? exit = null;
            while (goal.Count > 0 && stopwatch.Elapsed < budget) { cancellation.ThrowIfCancellationRequested(); Report();
                var ready = goal.Where(id => index[id].Prerequisites.All(done.Contains)).ToArray(); if (ready.Length == 0) break;
                // The first pick is the ready path earliest in the block; after that, the ready
                // path whose nearest entry point is closest to the previous exit wins.
                var next = ready.OrderBy(id => exit is null ? Array.IndexOf(block, id) : index[id].Starts.Min(s => PlanMetrics.Distance(exit.Value, s.Entry))).First(); order.Add(next); goal.Remove(next); done.Add(next);
                // The exit comes from the start chosen in the best plan, or the original start if
                // none is recorded.
                exit = index[next].Starts.Single(s => s.Id == best.Starts.GetValueOrDefault(next, index[next].OriginalStartId)).Exit;
            }
            if (goal.Count == 0) TryBlock(order.ToArray());
        }
        // Yedi iş parçasına kadar olan bloklarda tüm sıralamalar denenir,
        // daha büyük bloklarda kalan bütçe rastgele yer değiştirmelere ayrılır.
        var compact = blocks.Where(b => b.Length <= 7 && b.Length > 1);
        foreach (var block in compact) Permute(block.ToArray(), 0);
        var advanced = blocks.Where(b => b.Length > 7);
        // This loop only ends on budget expiry or cancellation, since each pass picks a random
        // large block again.
        while (advanced.Any())
        { if (stopwatch.Elapsed >= budget) break; cancellation.ThrowIfCancellationRequested(); var block = advanced.ElementAt(random.Next(advanced.Count())); var order = best.Order.Where(id => index[id].BlockId == index[block[0]].BlockId).ToArray();
            // Swapping two random positions of the block's current order; when i equals j the
            // order is unchanged but still tried.
            int i = random.Next(order.Length), j = random.Next(order.Length); (order[i], order[j]) = (order[j], order[i]); TryBlock(order); Report(); }

        var finalStarts = OptimizeStarts(paths, best.Order, cancellation, Expired);
        // The closing pass reruns start optimisation on the final order and keeps it only if
        // travel drops.
        if (finalStarts is not null) { var candidate = new PlanSelection(best.Order, finalStarts); PlanValidator.Validate(paths, candidate); var travel = PlanMetrics.Travel(paths, candidate); if (travel < score) { best = candidate; score = travel; } }

        cancellation.ThrowIfCancellationRequested(); progress?.Report(new(stopwatch.Elapsed.TotalSeconds, trials, before, score, 1));
        return new SearchResult(best, before, score, trials, 1);
    }
    // Aynı sac ve takımla ardışık kesilen yolları gruplar; her grupta başlangıç noktalarını dinamik programlama ile seçer. Süre dolarsa null döner.
    private static Dictionary<string, string>? OptimizeStarts(IReadOnlyList<ToolPathRecord> paths, IReadOnlyList<string> order, CancellationToken cancellation, Func<bool> expired)
    {
        var index = paths.ToDictionary(p => p.Id); var starts = new Dictionary<string, string>(); List<List<ToolPathRecord>> groups = [];
        // A group runs until the sheet or tool identity changes, so start choices never account
        // for travel between groups.
        foreach (var id in order) { var p = index[id]; if (groups.Count == 0 || groups[^1][^1].SheetId != p.SheetId || groups[^1][^1].ToolIdentity != p.ToolIdentity) groups.Add([]); groups[^1].Add(p); }
        foreach (var group in groups)
        {
            var g = group.ToArray(); List<double[]> cost = []; List<int[]> parent = [];
            for (int i = 0; i < g.Length; i++)
            {
                cancellation.ThrowIfCancellationRequested(); if (expired()) return null;
                var c = g[i].Starts.ToArray(); var dp = Enumerable.Repeat(double.PositiveInfinity, c.Length).ToArray(); var p = new int[c.Length];
                for (int j = 0; j < c.Length; j++)
                {
                    if (expired()) return null;
                    // Paths whose start is Fixed keep only their original start; every other
                    // candidate stays at infinity and is never picked over it.
                    if (g[i].StartCapability == StartCapability.Fixed && c[j].Id != g[i].OriginalStartId) continue;
                    // The first path of a group has no predecessor, so all its allowed starts cost
                    // zero.
                    if (i == 0) { dp[j] = 0; continue; }
                    // cost[i][j] is the least travel over the group up to path i ending at start
                    // j. For example, starts a1 and a2 on the first path cost 0 each, and start b1
                    // on the next path costs min(d(a1 exit, b1 entry), d(a2 exit, b1 entry)), with
                    // parent recording which start gave it.
                    for (int k = 0; k < g[i - 1].Starts.Count; k++) { if (k % 256 == 0) { cancellation.ThrowIfCancellationRequested(); if (expired()) return null; } double value = cost[i - 1][k] + PlanMetrics.Distance(g[i - 1].Starts[k].Exit, c[j].Entry); if (value < dp[j]) { dp[j] = value; p[j] = k; } }
                }
                cost.Add(dp); parent.Add(p);
            }
            // The cheapest final start is chosen, taking the first on ties.
            int last = Array.IndexOf(cost[^1], cost[^1].Min());
            // Walking the parent links backwards gives the start of every earlier path in the
            // group.
            for (int i = g.Length - 1; i >= 0; i--) { starts[g[i].Id] = g[i].Starts[last].Id; last = parent[i][last]; }
        }
        return starts;
    }
    private sealed class CoverProgress : IProgress<KesimOptimizasyonIlerlemesi>
    {
        private readonly IProgress<SearchProgress>? _target;
        public CoverProgress(IProgress<SearchProgress>? target) => _target = target;
        /// <summary>
        /// The worker count is clamped to at least one and at most the smaller of the processor
        /// count and the engine's group count; for instance, 8 processors and 3 groups give 3, and
        /// 0 groups give 1.
        /// </summary>
        public void Report(KesimOptimizasyonIlerlemesi p) => _target?.Report(new SearchProgress(p.Saniye, p.Deneme, p.OnceMm, p.SonraMm, Math.Min(Math.Max(1, Environment.ProcessorCount), Math.Max(1, p.GrupSayisi))));
    }
}
