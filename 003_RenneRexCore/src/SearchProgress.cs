namespace RenneRex.Core;

/// <summary>One status update emitted while the optimiser works.</summary>
public sealed record SearchProgress(double Seconds, long Trials, double BeforeMm, double BestMm, int Workers = 1);

/// <summary>The best complete result found by the search.</summary>
public sealed record SearchResult(PlanSelection Plan, double BeforeMm, double AfterMm, long Trials, int Workers = 1);
