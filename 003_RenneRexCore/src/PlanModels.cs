namespace RenneRex.Core;

/// <summary>Represents one coordinate in millimetres.</summary>
public readonly record struct PointMm(double X, double Y);
/// <summary>Represents one entry and exit pair for starting a tool path.</summary>
public sealed record StartOption(string Id, PointMm Entry, PointMm Exit, PointMm? Position = null);
/// <summary>Represents one tool operation on a sheet with its possible starts.</summary>
public sealed record ToolPathRecord(
    string Id, string SheetId, string PlacementId, string ToolIdentity, string BlockId, string MachiningFingerprint,
    StartCapability StartCapability, string OriginalStartId, IReadOnlyList<StartOption> Starts,
    IReadOnlyList<string> Prerequisites, double? NativeSeconds, int OperationNumber = 0,
    bool OrderOnly = false, string PacketId = "", string StartPreference = "",
    bool OrderEditable = true, bool IsSizing = false, SizingEvidence? Sizing = null,
    string SizingProvider = "");
