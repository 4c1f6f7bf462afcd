namespace RenneRex.Core.CoverEngine;

/// <summary>
/// Fixed signal values of the cover engine: sheet labels, key prefixes and the default data
/// transfer method.
/// </summary>
public static class FizibSinyal
{
    public const string PlakaOneki = "P";
    public const string GrupAraci = "+";
    public const string GrupKopru = " (";
    public const string GrupKapanis = ")";
    public const string GoreliSaat = "relative_time";
    public const string KapakOneki = "#";
    public const string GercekOrnekAnahtari = "part:";
}

/// <summary>Start preferences that the engine sets itself.</summary>
public static class BaslangicTercihleri
{
    /// <summary>
    /// The preference that leaves a path's start where it is.
    /// </summary>
    public static string Dokunma() => da.jg.F();
}
