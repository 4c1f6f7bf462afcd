/*
 * Estimates how much the current plan changes machining time against the original order, as a
 * baseline time plus rapid-travel and tool-change differences. ToolChanges counts tool switches
 * along a plan's order, and After combines them with PlanMetrics travel figures and the rates from
 * settings or timing parameters. After returns null whenever a needed figure or rate is
 * unavailable or the result is unusable. Extension normalises a user export suffix.
 */
namespace RenneRex.Core;

/// <summary>
/// Estimates time for a selected range or tool slice; its values are tracking estimates, not machine truth.
/// </summary>
public static class TimeEstimate
{
    public static int ToolChanges(IReadOnlyList<ToolPathRecord> paths, PlanSelection plan, string? sheet = null, string? tool = null)
    {
        // ToDictionary throws on duplicate ids, and the lookup below throws if the order names an
        // id not in paths.
        var byId = paths.ToDictionary(p => p.Id);
        ToolPathRecord? previous = null;
        var changes = 0;
        foreach (var id in plan.Order)
        {
            var path = byId[id];
            // Filters apply to the arriving path only, while previous still advances past filtered
            // paths; for tools t1, t2, t1 in order this counts 2, or 1 when tool is t1.
            if (previous is not null && previous.ToolIdentity != path.ToolIdentity && (sheet is null || path.SheetId == sheet) && (tool is null || path.ToolIdentity == tool)) changes++;
            previous = path;
        }
        return changes;
    }
    // Keeps demo estimates testable while treating missing real CNC calibration as unavailable, never zero.
    public static double? After(SessionDocument document, UserSettings settings, string? sheet = null, string? tool = null)
    {
        // Without OriginalPaths, the current paths also serve as the baseline.
        var original = document.OriginalPaths ?? document.Paths;
        var beforeCutting = PlanMetrics.NativeTotal(original.Where(p => (sheet is null || p.SheetId == sheet) && (tool is null || p.ToolIdentity == tool)));
        if (!beforeCutting.HasValue) return null;
        // Outside demo mode a missing TimingParameters yields 0 here, and the check below then
        // returns null.
        var rapid = document.IsDemo ? settings.RapidMmPerMinute : document.TimingParameters?.RapidXYMmPerMinute ?? 0;
        var change = document.IsDemo ? settings.ToolChangeSeconds : document.TimingParameters?.ToolChangeSeconds ?? 0;
        if (!document.IsDemo && document.TimingParameters is null) return null;
        var travelDifference = PlanMetrics.Travel(document.Paths, document.Selection, sheet, tool) - PlanMetrics.Travel(original, document.Original, sheet, tool);
        // A zero travel difference needs no rapid rate, so a missing rate only matters when travel
        // actually changed.
        if (Math.Abs(travelDifference) > 1e-6 && (!double.IsFinite(rapid) || rapid <= 0)) return null;
        var changeDifference = ToolChanges(document.Paths, document.Selection, sheet, tool) - ToolChanges(original, document.Original, sheet, tool);
        if (!double.IsFinite(change) || change < 0) return null;
        // For example, 600 s, travel −1000 mm at 5000 mm/min (−12 s) and two fewer changes at 8 s
        // (−16 s) give 572 seconds.
        var result = beforeCutting.Value + (rapid > 0 ? 60 * travelDifference / rapid : 0) + changeDifference * change;
        return double.IsFinite(result) && result >= 0 ? result : null;
    }
    // Validates a user export suffix without allowing it to name folders or devices.
    public static string Extension(string input)
    {
        var value = input.Trim();
        // A suffix without a leading dot gets the configured start string prepended, so "tap" and
        // ".tap" are both accepted.
        if (!value.StartsWith('.')) value = PackageConstants.FileExtensionStart + value;
        // The length limit counts the leading character, so at most 11 ASCII letters or digits
        // follow it.
        if (value.Length < 2 || value.Length > 12 || value.Skip(1).Any(c => !char.IsAsciiLetterOrDigit(c))) throw new PlanException("Export needs a valid file extension.");
        return value;
    }
}
