namespace RenneRex.Core;

/// <summary>Undo history of the selected order and the selected start of each path.</summary>
public sealed class SelectionHistory
{
    readonly Stack<PlanSelection> undo = new();
    /// <summary>
    /// The order and starts are copied, so later edits to the caller's plan do not change stored
    /// entries.
    /// </summary>
    public void Push(PlanSelection plan) =>
        undo.Push(new PlanSelection(
            plan.Order.ToArray(),
            new Dictionary<string, string>(plan.Starts)));
    /// <summary>
    /// Returns null when there is nothing to undo.
    /// </summary>
    public PlanSelection? Undo() =>
        undo.TryPop(out var plan) ? plan : null;
    public void Clear() => undo.Clear();
    public bool CanUndo => undo.Count > 0;
}
