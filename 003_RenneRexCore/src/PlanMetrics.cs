namespace RenneRex.Core;

/// <summary>Distances and totals measured over a plan's selected order and starts.</summary>
public static class PlanMetrics
{
    public static double Distance(PointMm a, PointMm b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>
    /// Idle travel in millimetres along the plan order: from each path's selected exit to the next
    /// path's selected entry on the same sheet, charged where the later path passes the sheet and
    /// tool filters, as TimeEstimate.ToolChanges does.
    /// </summary>
    public static double Travel(IReadOnlyList<ToolPathRecord> paths, PlanSelection plan, string? sheet = null, string? tool = null)
    {
        var byId = paths.ToDictionary(p => p.Id);
        ToolPathRecord? previous = null;
        StartOption? previousStart = null;
        var travel = 0.0;
        foreach (var id in plan.Order)
        {
            var path = byId[id];
            // A path without a chosen start uses its original start.
            var startId = plan.Starts.GetValueOrDefault(id) ?? path.OriginalStartId;
            var start = path.Starts.First(s => s.Id == startId);
            if (previous is not null && previous.SheetId == path.SheetId && (sheet is null || path.SheetId == sheet) && (tool is null || path.ToolIdentity == tool))
                travel += Distance(previousStart!.Exit, start.Entry);
            previous = path;
            previousStart = start;
        }
        return travel;
    }

    /// <summary>
    /// The sum of the paths' own CAM times; null when any path has none.
    /// </summary>
    public static double? NativeTotal(IEnumerable<ToolPathRecord> paths)
    {
        var total = 0.0;
        foreach (var path in paths)
        {
            if (path.NativeSeconds is not { } seconds) return null;
            total += seconds;
        }
        return total;
    }
}
