namespace RenneRex.Core;
public static class ManualSizing{
    public static IReadOnlyList<ToolPathRecord> Paths(SessionDocument document,string sheetId)=>document.Paths.Where(p=>p.SheetId==sheetId&&p.OrderEditable&&p.IsSizing).ToArray();
    /// <summary>
    /// Placements must be distinct and each must belong to an eligible path. Paths move only within
    /// the slots their block already holds in the order, so other blocks and ineligible paths keep
    /// their positions. Listed placements come first by rank; unlisted ones keep their current
    /// relative order, then document order. After the first slot of a block, a path whose placement
    /// has exactly one eligible path and whose start is not Fixed gets the start whose entry is
    /// nearest the previous path's exit. The exit then follows whichever start ends up selected.
    /// </summary>
    public static PlanSelection Reorder(SessionDocument document,string sheetId,IReadOnlyList<string> placements){var eligible=Paths(document,sheetId);var index=document.Paths.ToDictionary(p=>p.Id);if(placements.Distinct().Count()!=placements.Count||placements.Any(id=>!eligible.Any(p=>p.PlacementId==id)))throw new PlanException(Localization.ExceptionText("invalid_plan"));var rank=placements.Select((id,i)=>(id,i)).ToDictionary(x=>x.id,x=>x.i);var order=document.Selection.Order.ToArray();var starts=new Dictionary<string,string>(document.Selection.Starts);foreach(var group in eligible.GroupBy(p=>p.BlockId)){var blockIds=group.Select(p=>p.Id).ToHashSet();var positions=order.Select((id,i)=>(id,i)).Where(x=>blockIds.Contains(x.id)).Select(x=>x.i).ToArray();var baseline=document.Paths.Select((p,i)=>(p.Id,i)).ToDictionary(x=>x.Id,x=>x.i);var placementOrder=positions.Select(i=>index[order[i]].PlacementId).Distinct().Select((id,i)=>(id,i)).ToDictionary(x=>x.id,x=>x.i);var assigned=positions.Select(i=>order[i]).OrderBy(id=>rank.GetValueOrDefault(index[id].PlacementId,int.MaxValue)).ThenBy(id=>placementOrder[index[id].PlacementId]).ThenBy(id=>baseline[id]).ToArray();PointMm?exit=null;for(var k=0;k<positions.Length;k++){order[positions[k]]=assigned[k];var p=index[assigned[k]];if(k>0&&exit is {} actualExit&&p.StartCapability!=StartCapability.Fixed&&eligible.Count(q=>q.PlacementId==p.PlacementId)==1)starts[p.Id]=p.Starts.MinBy(s=>PlanMetrics.Distance(actualExit,s.Entry))!.Id;var selected=p.Starts.Single(s=>s.Id==starts.GetValueOrDefault(p.Id,p.OriginalStartId));exit=selected.Exit;}}
 // The new selection is validated before it is returned, so a rejected plan never leaves this
 // method.
 var selection=new PlanSelection(order,starts);PlanValidator.Validate(document.Paths,selection);return selection;}
    /// <summary>
    /// The first eligible path is the one that comes earliest in the current selection order, not
    /// in document order. Returns null when the sheet has no eligible paths.
    /// </summary>
    public static ToolPathRecord? First(SessionDocument document,string sheetId){var paths=Paths(document,sheetId).ToDictionary(p=>p.Id);var id=document.Selection.Order.FirstOrDefault(paths.ContainsKey);return id is null?null:paths[id];}
    /// <summary>
    /// Only the first path's start entry is overridden; the order and every other start are copied
    /// unchanged.
    /// </summary>
    public static PlanSelection SetFirstStart(SessionDocument document,string sheetId,string startId){var first=First(document,sheetId)??throw new PlanException(Localization.ExceptionText("invalid_plan"));if(!CanChangeFirstStart(document,sheetId)||!first.Starts.Any(s=>s.Id==startId))throw new PlanException(Localization.ExceptionText("invalid_start"));var selection=new PlanSelection(document.Selection.Order,new Dictionary<string,string>(document.Selection.Starts){[first.Id]=startId});PlanValidator.Validate(document.Paths,selection);return selection;}
    /// <summary>
    /// This uses the same rule as the nearest-start pick in Reorder: the start must not be
    /// Fixed, and the placement must have exactly one eligible path.
    /// </summary>
    public static bool CanChangeFirstStart(SessionDocument document,string sheetId){var first=First(document,sheetId);return first is not null&&first.StartCapability!=StartCapability.Fixed&&Paths(document,sheetId).Count(p=>p.PlacementId==first.PlacementId)==1;}
    /// <summary>
    /// Each block's own slots are refilled in document order, and start overrides are removed only
    /// for eligible paths on this sheet.
    /// </summary>
    public static PlanSelection Reset(SessionDocument document,string sheetId){var eligible=Paths(document,sheetId);var ids=eligible.Select(p=>p.Id).ToHashSet();var order=document.Selection.Order.ToArray();var starts=new Dictionary<string,string>(document.Selection.Starts);foreach(var group in eligible.GroupBy(p=>p.BlockId)){var blockIds=group.Select(p=>p.Id).ToHashSet();var original=document.Paths.Where(p=>blockIds.Contains(p.Id)).Select(p=>p.Id).ToArray();var positions=order.Select((id,i)=>(id,i)).Where(x=>blockIds.Contains(x.id)).Select(x=>x.i).ToArray();for(var i=0;i<positions.Length;i++)order[positions[i]]=original[i];}foreach(var id in ids)starts.Remove(id);var selection=new PlanSelection(order,starts);PlanValidator.Validate(document.Paths,selection);return selection;}
}
