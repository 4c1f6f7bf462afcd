namespace RenneRex.Core;

/// <summary>Plain English messages for the exception keys that the core passes.</summary>
public static class Localization
{
    public static string ExceptionText(string key) => key switch
    {
        "invalid_plan" => "The plan is not valid.",
        "invalid_start" => "This start point cannot be chosen.",
        "block_boundaries" => "NC splitting needs a start or end marker and at least one sheet.",
        "sheet_count_mismatch" => "The NC program does not hold one block per sheet.",
        _ => key
    };
}
