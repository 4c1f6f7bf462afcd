/*
 * Splits tool paths by block, then groups each block's order-only paths by packet id; other paths
 * are dropped.
 */
namespace RenneRex.Core;

public static class MachiningPackets
{
    public static IReadOnlyList<IReadOnlyList<ToolPathRecord>> Groups(IReadOnlyList<ToolPathRecord> paths)
    {
        var groups = new List<IReadOnlyList<ToolPathRecord>>();
        foreach (var block in paths.GroupBy(p => p.BlockId))
        {
            var blockPaths = block.ToArray();
            var assigned = new HashSet<string>();
            foreach (var packet in blockPaths.Where(p => p.OrderOnly).GroupBy(p => p.PacketId))
            {
                if (string.IsNullOrEmpty(packet.Key)) throw new PlanException(da.jg.bA());
                var items = packet.ToArray();
                // The set is per block, so a path id repeated within one block fails, while the
                // same id in another block is allowed.
                if (items.Any(p => !assigned.Add(p.Id))) throw new PlanException(da.jg.bA());
                groups.Add(items);
            }
        }
        return groups;
    }
}
