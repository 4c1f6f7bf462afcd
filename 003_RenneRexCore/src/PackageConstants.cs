namespace RenneRex.Core;

public static class PackageConstants
{
    /// <summary>
    /// The AlphaCAM drawing extension that the session opens and saves.
    /// </summary>
    public const string ResultExtension = ".ard";
    public const string FileExtensionStart = ".";
}
