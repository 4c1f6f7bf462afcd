/*
 * Policy that always allows both optimization and NC generation.
 */
namespace RenneRex.Core;

public sealed class DefaultOperationPolicy : IOperationPolicy
{
    public bool CanOptimize
        => true;

    public bool CanGenerateNc
        => true;
}
