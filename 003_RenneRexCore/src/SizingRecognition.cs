/*
 * Recomputes IsSizing for every path in a session document and returns a copy, so any path not
 * accepted here ends up false. Each placement is handled on its own. Editable explicit rows win
 * outright. Otherwise the placement needs exactly one valid outline. Rows are filtered by provider
 * or tool identity, sizing evidence, sheet thickness and contour match, then grouped by block and
 * tool identity. Rows are accepted only when exactly one group survives its packet, depth and
 * stock checks.
 */
namespace RenneRex.Core;

/// <summary>Recognizes entity-backed sizing routes without trusting row-only evidence.</summary>
public static class SizingRecognition
{
    /// <summary>Accepts geometry-addressable proofs and at most one immediate, complete, contract-true cavity family per placement.</summary>
    public static SessionDocument Apply(SessionDocument document, IReadOnlyList<ToolRule> tools)
    {
        var accepted = new HashSet<string>();
        // Tool identities are built as name|number|offset and compared ordinally with each path's
        // ToolIdentity; a null tool list gives an empty set.
        var identities = (tools ?? Array.Empty<ToolRule>())
            .Select(t => $"{t.Name}|{t.Number}|{t.Offset}").ToHashSet(StringComparer.Ordinal);
        var geometry = document.Geometry.ToDictionary(g => g.PathId);
        // Placements with more than one outline are dropped, so they can only be accepted through
        // explicit rows.
        var outlines = (document.PlacementOutlines ?? Array.Empty<PlacementOutline>())
            .GroupBy(g => g.PlacementId).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());
        var sheets = document.Sheets.ToDictionary(s => s.Id);
        foreach (var placement in document.Paths.GroupBy(p => p.PlacementId))
        {
            // Because && binds tighter than ||, a row qualifies through the entity provider, or
            // through having no provider, no evidence and an existing IsSizing flag; either way it
            // must be editable.
            var explicitRows = placement.Where(p => p.OrderEditable && (p.SizingProvider == "ncm.entity_sizing.v1" || p.SizingProvider.Length == 0 && p.Sizing is null && p.IsSizing)).ToArray();
            if (explicitRows.Length != 0)
            {
                foreach (var row in explicitRows) accepted.Add(row.Id);
                continue;
            }
            if (!outlines.TryGetValue(placement.Key, out var outline) || !ValidContour(outline.Contour)) continue;
            IReadOnlyList<PointMm> commonNativeOutline = outline.Contour;
            // A native-provider outline lets every row past the provider and identity filter.
            bool commonNativeProof = outline.Provider == "tekhna.placement_outline.v1";
            var candidates = placement
                .Where(p => commonNativeProof || p.SizingProvider == "tekhna.placement_outline.v1" || identities.Contains(p.ToolIdentity))
                .Where(p => p.OrderEditable && p.Sizing is { Closed: true, ToolInOut: -1, ProcessType: 1, HasSupportTags: false })
                .Where(p => sheets.TryGetValue(p.SheetId, out var sheet) && sheet.ThicknessMm is > 0 && Finite(p.Sizing!) && p.Sizing!.Diameter > 0)
                .Where(p => Matches(commonNativeOutline, p.Sizing!.ProfileContour ?? geometry.GetValueOrDefault(p.Id)?.Contour ?? Array.Empty<PointMm>(), p.Sizing!))
                .GroupBy(p => (p.BlockId, p.ToolIdentity))
                .Where(group =>
                {
                    var rows = group.ToArray();
                    // A group is rejected if an order-only row shares a packet with any placement
                    // row outside the group.
                    if (rows.Any(p => p.OrderOnly && placement.Any(q => q.PacketId == p.PacketId && !rows.Any(r => r.Id == q.Id)))) return false;
                    // Depth may not rise by more than 0.05 between consecutive rows: 5.0 then 5.04
                    // passes, 5.0 then 5.1 fails.
                    if (rows.Length > 1 && rows.Zip(rows.Skip(1)).Any(pair => pair.Item2.Sizing!.FinalDepth > pair.Item1.Sizing!.FinalDepth + 0.05)) return false;
                    var final = rows[^1];
                    var sizing = final.Sizing!;
                    var sheet = sheets[final.SheetId];
                    // With top 10 and thickness 6, bottom is 4; a final depth of 3.9 plus z stock
                    // 0.1 gives 4.0, which is at most 4.05 and passes.
                    var bottom = sizing.MaterialTop - sheet.ThicknessMm!.Value;
                    return sizing.MaterialTop > bottom && sizing.FinalDepth + Math.Max(0, sizing.ZStock) <= bottom + 0.05 && Math.Abs(sizing.XYStock) <= 0.05;
                }).ToArray();
            // If no groups or several groups survive, nothing from this placement is accepted.
            if (candidates.Length == 1) foreach (var row in candidates[0]) accepted.Add(row.Id);
        }
        return document with { Paths = document.Paths.Select(p => p with { IsSizing = accepted.Contains(p.Id) }).ToArray() };
    }

    private static bool Finite(SizingEvidence e) => new[] { e.MaterialTop, e.FinalDepth, e.Diameter, e.XYStock, e.ZStock }.All(double.IsFinite);
    private static bool ValidContour(IReadOnlyList<PointMm> points) => points.Count >= 3 && points.All(p => double.IsFinite(p.X) && double.IsFinite(p.Y)) && Math.Abs(Area(points)) > 0.01;
    /// <summary>
    /// This is the shoelace formula, so its sign depends on winding; callers take the absolute
    /// value.
    /// </summary>
    private static double Area(IReadOnlyList<PointMm> p) => p.Select((a, i) => a.X * p[(i + 1) % p.Count].Y - p[(i + 1) % p.Count].X * a.Y).Sum() / 2;
    private static bool Matches(IReadOnlyList<PointMm> outline, IReadOnlyList<PointMm> route, SizingEvidence e)
    {
        bool AtOffset(double offset)
        {
            // For an offset of 3, tol is about 4.44 and inner is 2.8, and every route probe must
            // lie in that band.
            double tol = offset * Math.Sqrt(2) + 0.2;
            double inner = Math.Max(0, offset - 0.2);
            foreach (var p in Probes(route))
            {
                double d = Distance(p, outline);
                if (d < inner || d > tol) return false;
            }
            foreach (var p in Probes(outline))
            {
                if (Distance(p, route) > tol || !InsideOrOn(p, route)) return false;
            }
            return true;
        }
        if (!ValidContour(route)) return false;
        double sideStock = e.Diameter / 2 + e.XYStock;
        // If Compensation is nonzero, the route may instead sit only the XY stock away from the
        // outline.
        return sideStock >= 0 && AtOffset(sideStock) || e.Compensation != 0 && AtOffset(Math.Max(0, e.XYStock));
    }
    private static IEnumerable<PointMm> Probes(IReadOnlyList<PointMm> points)
    {
        for (int i = 0; i < points.Count; i++)
        {
            var a = points[i]; var b = points[(i + 1) % points.Count]; yield return a;
            yield return new PointMm((a.X + b.X) / 2, (a.Y + b.Y) / 2);
        }
    }
    private static double Distance(PointMm p, IReadOnlyList<PointMm> contour)
    {
        double best = double.PositiveInfinity;
        for (int i = 0; i < contour.Count; i++)
        {
            var a = contour[i]; var b = contour[(i + 1) % contour.Count];
            double dx = b.X - a.X; double dy = b.Y - a.Y; double len2 = dx * dx + dy * dy;
            // Each point is projected onto the segment with clamping; a zero-length segment uses
            // its start point.
            double t = len2 > 0 ? Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2, 0, 1) : 0;
            best = Math.Min(best, PlanMetrics.Distance(p, new PointMm(a.X + t * dx, a.Y + t * dy)));
        }
        return best;
    }
    private static bool InsideOrOn(PointMm p, IReadOnlyList<PointMm> contour)
    {
        // Points within 0.2 of an edge count as inside before the even-odd crossing test runs.
        if (Distance(p, contour) <= 0.2) return true;
        bool inside = false;
        for (int i = 0, j = contour.Count - 1; i < contour.Count; j = i++)
        {
            var a = contour[i]; var b = contour[j];
            if (a.Y > p.Y != b.Y > p.Y && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
        }
        return inside;
    }
}
