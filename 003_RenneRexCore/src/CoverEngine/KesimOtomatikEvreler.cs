/*
 * Checks the automatic phases in KabaBitisEvreleri of a document, and copies selections between
 * phases that share an EsEvreAnahtari. Dogrula first checks each phase on its own: its plan must
 * match a plate number, have no manual order and no first start point, and its paths must share
 * one KesimGrubu, Operasyon and Takim and have unique Ids. A second pass groups phases by
 * EsEvreAnahtari and checks the representative, the plate-group rules and the per-part path
 * signatures. SecimleriYay validates one group through a temporary document and leaves the copying
 * to KesimPlakaGruplari.SecimleriYay.
 */
namespace RenneRex.Core.CoverEngine;

public static class KesimOtomatikEvreler
{
    public static void Dogrula(KesimDuzenlemeBelgesi b)
    {
        // Ids of every path on every plate. Below, Add returning false rejects a plan path whose
        // Id already appears on a plate or in an earlier plan.
        HashSet<string> ids = new HashSet<string>(
            from parca in (from plaka in b.Plakalar
                    from parca in plaka.Parcalar
                    select parca)
                from yol in parca.Yollar
                select yol.Id);

        foreach (KesimOtomatikEvre e in b.KabaBitisEvreleri)
        {
            // A phase passes only if all of these hold. Any failure falls through to the throw
            // after this block.
            if (
                e.Plan != null
                && b.Plakalar.Any((KesimPlakasi p) => p.No == e.Plan.No)
                && e.Plan.ManuelSira.Count <= 0
                && e.Plan.IlkBaslangicNoktasi == null
                && !string.IsNullOrEmpty(e.EsEvreAnahtari)
            )
            {
                KesimHesaplama.IlkBaslangiciDogrula(e.Plan);
                List<KesimYoluKaydi> yollar = e.Plan.Parcalar.SelectMany((KesimParcasi p) => p.Yollar).ToList();

                // Rejects an empty plan, mixed groups, operations or tools, and missing or
                // duplicate Ids or empty signatures. Any stops at the first failing path, so ids
                // only receives Ids up to that point.
                if (
                    yollar.Count == 0
                    || (
                        yollar.Select((KesimYoluKaydi y) => y.KesimGrubu).Distinct().Count() != 1
                        || yollar.Select((KesimYoluKaydi y) => y.Operasyon).Distinct().Count() != 1
                        || yollar.Select((KesimYoluKaydi y) => y.Takim).Distinct().Count() != 1
                        || yollar.Any((KesimYoluKaydi y) => string.IsNullOrEmpty(y.Id) || !ids.Add(y.Id) || string.IsNullOrEmpty(y.IslemeImzasi))
                    )
                )
                {
                    throw new InvalidOperationException(da.jg.Cu());
                }

                // Paths whose signature starts with da.jg.DF() must have BaslangicTercihi equal to
                // da.jg.F().
                if (yollar.Any((KesimYoluKaydi y) => y.IslemeImzasi.StartsWith(da.jg.DF(), StringComparison.Ordinal) && y.BaslangicTercihi != da.jg.F()))
                {
                    throw new InvalidOperationException(da.jg.CV());
                }

                continue;
            }

            throw new InvalidOperationException(da.jg.CU());
        }

        // The first pass has already made sure every key here is non-empty.
        foreach (IGrouping<string, KesimOtomatikEvre> group in from e in b.KabaBitisEvreleri
                 group e by e.EsEvreAnahtari)
        {
            List<KesimOtomatikEvre> evreler = group.ToList();
            int temsilciNo = evreler[0].TemsilciPlakaNo;
            // SingleOrDefault throws if two phases in the group have plan number temsilciNo.
            KesimOtomatikEvre representative = evreler.SingleOrDefault((KesimOtomatikEvre e) => e.Plan.No == temsilciNo);

            if (
                representative == null
                || evreler.Any((KesimOtomatikEvre e) => e.TemsilciPlakaNo != temsilciNo)
                || evreler.Select((KesimOtomatikEvre e) => e.Plan.No).Distinct().Count() != evreler.Count
            )
            {
                throw new InvalidOperationException(da.jg.Cv());
            }

            int enKucukNo = evreler.Min((KesimOtomatikEvre e) => e.Plan.No);
            // Example: phases with plan numbers 4 and 7 and TemsilciPlakaNo 4 pass only if both
            // plans have GrupNo 4. A group of one phase may have any GrupNo.
            if (temsilciNo != enKucukNo || (evreler.Count > 1 && evreler.Any((KesimOtomatikEvre e) => e.Plan.GrupNo != temsilciNo)))
            {
                throw new InvalidOperationException(da.jg.Cv());
            }

            // Plate-group rules are run on a throwaway document that holds only this group's
            // plans.
            KesimPlakaGruplari.Dogrula(
                new KesimDuzenlemeBelgesi
                {
                    Plakalar = evreler.Select((KesimOtomatikEvre e) => e.Plan).ToList()
                }
            );

            // For each placement key, the representative's path signatures are joined in path
            // order. ToDictionary throws on a duplicate key.
            Dictionary<string, string> imzalar = representative.Plan.Parcalar.ToDictionary(
                (KesimParcasi p) => p.YerlesimAnahtari,
                (KesimParcasi p) => string.Join(da.jg.G(), p.Yollar.Select((KesimYoluKaydi y) => y.IslemeImzasi))
            );

            // Every plan, the representative included, must give the same joined string for each
            // placement key, so path order inside a part must match as well.
            if (
                evreler.Any(
                    (KesimOtomatikEvre e) =>
                        e.Plan.Parcalar.Any(
                            (KesimParcasi p) =>
                                !imzalar.TryGetValue(p.YerlesimAnahtari, out string value)
                                || value != string.Join(da.jg.G(), p.Yollar.Select((KesimYoluKaydi y) => y.IslemeImzasi))
                        )
                )
            )
            {
                throw new InvalidOperationException(da.jg.CW());
            }
        }
    }

    /// <summary>
    /// Validating before delegating means a broken group throws before any plan is changed.
    /// </summary>
    public static void SecimleriYay(KesimDuzenlemeBelgesi b, KesimOtomatikEvre kaynak)
    {
        List<KesimOtomatikEvre> list = b.KabaBitisEvreleri.Where((KesimOtomatikEvre e) => e.EsEvreAnahtari == kaynak.EsEvreAnahtari).ToList();
        KesimDuzenlemeBelgesi belge = new KesimDuzenlemeBelgesi
        {
            Plakalar = list.Select((KesimOtomatikEvre e) => e.Plan).ToList()
        };
        KesimPlakaGruplari.Dogrula(belge);
        KesimPlakaGruplari.SecimleriYay(belge, kaynak.Plan);
    }
}
