/*
 * Gathers a user's settings into one record where every parameter has a default, so new
 * UserSettings() gives a full default configuration.
 */
namespace RenneRex.Core;

/// <summary>
/// ToolOrder, SizingTools and LabelTransfer default to null, not empty, so code reading them must
/// check for null.
/// </summary>
public sealed record UserSettings(
    string Language = "tr",
    bool ToolOrderingEnabled = false,
    IReadOnlyList<ToolRule>? ToolOrder = null,
    int SearchSeconds = 30,
    string NcDirectory = "",
    string BackupDirectory = "",
    string SplitStart = "",
    string SplitEnd = "",
    bool SplitEnabled = false,
    string SplitSheetPattern = "",
    string NcExtension = ".nc",
    double RapidMmPerMinute = 30000,
    double ToolChangeSeconds = 8,
    string PostFilePath = "",
    string Theme = "light",
    NcLabelSettings? LabelTransfer = null,
    string SplitFileSuffix = "(A{plaka})",
    IReadOnlyList<ToolRule>? SizingTools = null);
