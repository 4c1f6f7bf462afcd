/*
 * Holds string constants. The values from Licence to DeactivateThisRenneRexInstallFromThisComputer
 * equal their names and are keys for the language dictionaries. ColonSpace and the constants after
 * it hold literal values that are used as they stand.
 */
namespace RenneRex.Desktop;

/// <summary>
/// Text keys of the licence window, looked up in the language dictionaries, and the fixed values
/// of the demo document.
/// </summary>
internal static class d
{
    public const string Licence = "Licence";
    public const string Start011 = "Start011";
    public const string AffiliateOrLicenceCode = "AffiliateOrLicenceCode";
    public const string PasteRenneRexWillNormaliseSpacesLowercaseAndHyphens = "PasteRenneRexWillNormaliseSpacesLowercaseAndHyphens";
    public const string ActivateLease = "ActivateLease";
    public const string RefreshNow2 = "RefreshNow2";
    public const string Deactivate = "Deactivate";
    public const string Continue = "Continue";
    public const string Dd2 = "Dd2";
    public const string Dd3 = "Dd3";
    public const string Start012 = "Start012";
    public const string Start013 = "Start013";
    public const string Start014 = "Start014";
    public const string Start015 = "Start015";
    public const string Start016 = "Start016";
    public const string Start017 = "Start017";
    public const string NoLeaseInstalled = "NoLeaseInstalled";
    public const string NotSet = "NotSet";
    public const string GraceExpires = "GraceExpires";
    /// <summary>
    /// MainWindow translates this key and appends ColonSpace and the exception message to it when
    /// an unexpected error reaches RunAsync.
    /// </summary>
    public const string ExceptionOccurredPlease = "ExceptionOccurredPlease";
    public const string DeactivateThisRenneRexInstallFromThisComputer = "DeactivateThisRenneRexInstallFromThisComputer";
    /// <summary>
    /// Not a key: it is added as it stands between the translated error prefix and the message.
    /// </summary>
    public const string ColonSpace = ": ";
    public const string x92A = "g";
    public const string x9RP = "sheet-1";
    public const string x9Re = "Sheet 1";
    public const string x9Rs = "sheet-2";
    public const string x9Rt = "Sheet 2";
    public const string x9Ru = "-part-";
    public const string x9Rv = "original";
    public const string x9Rw = "corner-";
    public const string x9Rx = "Demo|1|1";
    public const string x9Ry = "demo";
    public const string x9Rz = "Part ";
}
