/*
 * Defines two read-only capability flags and three start-capability options.
 */
namespace RenneRex.Core;

public interface IOperationPolicy
{
    bool CanOptimize { get; }
    bool CanGenerateNc { get; }
}

public enum StartCapability
{
    Fixed,
    ClosedCandidates,
    OpenEnds
}
