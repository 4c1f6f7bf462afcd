/*
 * Compares cutting data before and after an edit: open contours point by point (optionally with
 * one list reversed), single points that must have finite coordinates and be within an
 * UzaklikKaresi of 1E-06, and lists item by item by reference.
 */
namespace RenneRex.Core.CoverEngine;

public static class KesimDegisiklikKontrolu
{
    public static bool AcikKonturlarAyni(IReadOnlyList<KesimNoktasi> once, IReadOnlyList<KesimNoktasi> sonra, bool ters = false)
    {
        // Fewer than two points never counts as the same. With ters, point i is paired with
        // sonra[Count-1-i], so of three points index 0 pairs with 2.
        return once.Count >= 2 && once.Count == sonra.Count && Enumerable.Range(0, once.Count).All((int i) => BaslangicAyni(once[i], sonra[ters ? (sonra.Count - 1 - i) : i]));
    }

    public static bool BaslangicAyni(KesimNoktasi mevcut, KesimNoktasi hedef)
    {
        return mevcut != null && hedef != null && double.IsFinite(mevcut.X) && double.IsFinite(mevcut.Y) && double.IsFinite(hedef.X) && double.IsFinite(hedef.Y) && mevcut.UzaklikKaresi(hedef) <= 1E-06;
    }

    public static bool SiraAyni<T>(IReadOnlyList<T> mevcut, IReadOnlyList<T> hedef) where T : class
    {
        // For a class-constrained T, != compares references, so distinct objects with equal
        // contents make the lists differ.
        return mevcut.Count == hedef.Count && !mevcut.Where((T yol, int i) => yol != hedef[i]).Any();
    }
}
