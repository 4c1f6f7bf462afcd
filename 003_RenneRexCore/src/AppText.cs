/*
 * Maps known message keys to English sentences; Get returns any unknown key itself as the text.
 */
namespace RenneRex.Core;

/// <summary>Plain English application messages by key.</summary>
public static class AppText
{
    public const string BudgetNegative = "budget_negative";

    public static string Get(string key) => key switch
    {
        BudgetNegative => "The search time cannot be negative.",
        _ => key
    };
}
