/*
 * Checks a proposed path order and start choices against the baseline list of tool paths, throwing
 * PlanException with a short code (ProductionPlan, PathOrder or Timing) at the first broken rule.
 * Validate first checks the baseline itself, then that the plan is a permutation of baseline ids.
 * It then checks that each machining packet keeps its relative order and contiguity. Finally it
 * checks every slot for matching block, tool and sheet, earlier prerequisites, sane timing and an
 * allowed start.
 */
namespace RenneRex.Core;

public sealed record PlanSelection(IReadOnlyList<string> Order, IReadOnlyDictionary<string, string> Starts);

/// <summary>
/// The message is the bare code, or "code: detail" when a detail is given, while Code always holds
/// the bare code for callers to branch on.
/// </summary>
public sealed class PlanException(string code, string? detail = null) : Exception(detail is null ? code : code + ": " + detail)
{
    public string Code { get; } = code;
}

public static class PlanValidator
{
    public static void Validate(IReadOnlyList<ToolPathRecord> baseline, PlanSelection plan)
    {
        // Duplicate ids would make ToDictionary below throw its own exception, so this check comes
        // first.
        if (baseline.Select(p => p.Id).Distinct(StringComparer.Ordinal).Count() != baseline.Count)
            throw new PlanException("ProductionPlan");
        var index = baseline.ToDictionary(p => p.Id, StringComparer.Ordinal);
        var blocks = new HashSet<string>();
        string? last = null;
        foreach (var path in baseline)
        {
            // A block id may repeat only in consecutive paths: blocks A,A,B pass, but A,B,A fails
            // when A reappears.
            if (path.BlockId != last && !blocks.Add(path.BlockId)) throw new PlanException("ProductionPlan");
            last = path.BlockId;
            // Each path needs at least one start, unique start ids, its original start among them,
            // and finite entry and exit coordinates.
            if (path.Starts.Count == 0 || path.Starts.Select(s => s.Id).Distinct().Count() != path.Starts.Count
                || !path.Starts.Any(s => s.Id == path.OriginalStartId)
                || path.Starts.Any(s => !double.IsFinite(s.Entry.X) || !double.IsFinite(s.Entry.Y) || !double.IsFinite(s.Exit.X) || !double.IsFinite(s.Exit.Y)))
                throw new PlanException("ProductionPlan");
        }

        // Same count, no repeats and no unknown ids together make Order a permutation of the
        // baseline ids.
        if (plan.Order.Count != baseline.Count || plan.Order.Distinct(StringComparer.Ordinal).Count() != baseline.Count
            || plan.Order.Any(id => !index.ContainsKey(id)))
            throw new PlanException("ProductionPlan");
        // Paths may be left out of Starts, since they then keep their original start, but unknown
        // ids may not appear.
        if (plan.Starts.Keys.Any(id => !index.ContainsKey(id)))
            throw new PlanException("ProductionPlan");

        var positions = plan.Order.Select((id, i) => (id, i)).ToDictionary(p => p.id, p => p.i);
        var baselinePositions = baseline.Select((p, i) => (p.Id, i)).ToDictionary(x => x.Id, x => x.i);
        foreach (var packet in MachiningPackets.Groups(baseline))
        {
            var ordered = packet.Select(p => positions[p.Id]).ToArray();
            // Plan positions of a packet's paths, taken in baseline order, must strictly increase.
            if (ordered.Where((position, i) => i > 0 && position <= ordered[i - 1]).Any())
                throw new PlanException("PathOrder");
            var expected = packet.Select(p => baselinePositions[p.Id]).ToArray();
            // A packet that was contiguous in the baseline must stay contiguous: baseline
            // positions 4,5,6 span 3, so plan positions 2,3,5, which span 4, fail.
            if (expected[^1] - expected[0] + 1 == packet.Count && ordered[^1] - ordered[0] + 1 != packet.Count)
                throw new PlanException("PathOrder");
        }
        // A path may only move into a slot whose baseline path has the same block, tool and sheet.
        for (var position = 0; position < baseline.Count; position++)
        {
            var source = baseline[position];
            var selected = index[plan.Order[position]];
            if (source.BlockId != selected.BlockId || source.ToolIdentity != selected.ToolIdentity || source.SheetId != selected.SheetId)
                throw new PlanException("ProductionPlan");
            if (string.IsNullOrWhiteSpace(selected.SheetId) || string.IsNullOrWhiteSpace(selected.PlacementId)
                || string.IsNullOrWhiteSpace(selected.MachiningFingerprint))
                throw new PlanException("ProductionPlan");
            // Every prerequisite must be in the plan and placed before the path that needs it.
            if (selected.Prerequisites.Any(id => !positions.ContainsKey(id) || positions[id] >= positions[selected.Id]))
                throw new PlanException("PathOrder");
            if (selected.NativeSeconds is { } seconds && (!double.IsFinite(seconds) || seconds < 0))
                throw new PlanException("Timing");
            // A path with no entry in Starts uses its original start.
            var start = plan.Starts.GetValueOrDefault(selected.Id) ?? selected.OriginalStartId;
            // Fixed paths must keep their original start, and other paths must pick one of their
            // own listed starts.
            if (selected.StartCapability == StartCapability.Fixed && start != selected.OriginalStartId)
                throw new PlanException("PathOrder");
            if (selected.StartCapability != StartCapability.Fixed && selected.Starts.All(s => s.Id != start))
                throw new PlanException("ProductionPlan");
        }
    }
}
