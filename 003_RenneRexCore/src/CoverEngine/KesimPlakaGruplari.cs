/*
 * Keeps plates that form a group consistent; a group's GrupNo is the No of its representative
 * plate. Dogrula checks the group structure: the representative has the lowest number, every
 * member has the same GrupPlakalari and placement keys, and matching parts have matching path
 * keys, tools and start preferences. SecimleriYay copies the source plate's manual order,
 * optimization order, path starts and first start point to the other members. Points are shifted
 * by the difference between the plates' reference coordinates. KonturlarAyni and
 * PolikonturUzerindeMi compare closed polygons after such a shift by sampling points along their
 * edges.
 */
namespace RenneRex.Core.CoverEngine;

public static class KesimPlakaGruplari
{
    /// <summary>
    /// Returns a new shifted point, or null for null, so optional points can be moved without a
    /// separate check.
    /// </summary>
    public static KesimNoktasi? Tasi(KesimNoktasi? p, double x, double y)
    {
        if (p == null)
        {
            return null;
        }

        return new KesimNoktasi(p.X + x, p.Y + y);
    }

    /// <summary>
    /// The null-forgiving operator assumes the sequence holds no null points. Each point in the
    /// result is a new object.
    /// </summary>
    public static List<KesimNoktasi> Tasi(IEnumerable<KesimNoktasi> p, double x, double y)
    {
        return p.Select((KesimNoktasi n) => Tasi(n, x, y)!).ToList();
    }

    /// <summary>
    /// Puts the source path's contour, candidates, exit and entry onto the target, shifted by (x,
    /// y), and sets KonturSablondanAlindi.
    /// </summary>
    public static void YolKonturunuTasi(KesimYoluKaydi kaynak, KesimYoluKaydi hedef, double x, double y)
    {
        hedef.Kontur = Tasi(kaynak.Kontur, x, y);
        hedef.Adaylar = Tasi(kaynak.Adaylar, x, y);
        hedef.Cikis = Tasi(kaynak.Cikis, x, y);
        hedef.Giris = Tasi(kaynak.Giris, x, y);
        hedef.KonturSablondanAlindi = true;
        // Cut and plunge lengths are copied only when both paths have SureVerisi and equal
        // signatures. Otherwise the target keeps its own values.
        if (hedef.SureVerisi != null && kaynak.SureVerisi != null && hedef.IslemeImzasi == kaynak.IslemeImzasi)
        {
            hedef.SureVerisi.KesimUzunluguMm = kaynak.SureVerisi.KesimUzunluguMm;
            hedef.SureVerisi.DalisUzunluguMm = kaynak.SureVerisi.DalisUzunluguMm;
        }
    }

    /// <summary>
    /// A plate is returned when it is ungrouped (GrupNo 0) or when its GrupNo equals its own No.
    /// </summary>
    public static List<KesimPlakasi> Temsilciler(KesimDuzenlemeBelgesi b)
    {
        return b.Plakalar.Where((KesimPlakasi p) => p.GrupNo == 0 || p.GrupNo == p.No).ToList();
    }

    public static void SecimleriYay(KesimDuzenlemeBelgesi b, KesimPlakasi kaynak)
    {
        // The result of SiraliParcalar is discarded. It and the first-start check run even for
        // ungrouped plates, which then return.
        kaynak.SiraliParcalar();
        KesimHesaplama.IlkBaslangiciDogrula(kaynak);
        if (kaynak.GrupNo == 0)
        {
            return;
        }

        // Source parts are keyed by Id, and each target's parts by YerlesimAnahtari, so parts are
        // matched across plates by placement key. ToDictionary throws on duplicate keys.
        Dictionary<string, KesimParcasi> kaynakParcalar = kaynak.Parcalar.ToDictionary((KesimParcasi p) => p.Id);
        List<string> hedefManuel = kaynak.ManuelSira.Select((string id) => kaynakParcalar[id].YerlesimAnahtari).ToList();
        // All targets are prepared in this loop and assigned only in the next one, so a throw for
        // any target leaves every plate unchanged.
        List<(KesimPlakasi Plaka, List<string> Manuel, List<string> Optimizasyon, Dictionary<string, KesimNoktasi> Baslangiclar, KesimNoktasi? IlkBaslangic)> hazirlanan = new List<(KesimPlakasi Plaka, List<string> Manuel, List<string> Optimizasyon, Dictionary<string, KesimNoktasi> Baslangiclar, KesimNoktasi? IlkBaslangic)>();
        foreach (KesimPlakasi plaka in b.Plakalar.Where((KesimPlakasi p) => p.GrupNo == kaynak.GrupNo && !ReferenceEquals(p, kaynak)))
        {
            Dictionary<string, KesimParcasi> harita = plaka.Parcalar.ToDictionary((KesimParcasi p) => p.YerlesimAnahtari);
            // The target must have exactly the source's set of placement keys.
            if (harita.Count != kaynakParcalar.Count || kaynakParcalar.Values.Any((KesimParcasi p) => !harita.ContainsKey(p.YerlesimAnahtari)))
            {
                throw new InvalidOperationException(da.jg.Cw());
            }

            List<string> manuel = hedefManuel.Select((string k) => harita[k].Id).ToList();
            // Example: source order [A1, B1], where A1 has key k1 and B1 has key k2, becomes [A2,
            // B2] on a target whose k1 and k2 parts have Ids A2 and B2.
            List<string> optimizasyon = kaynak.OptimizasyonSirasi.Select((string id) => harita[kaynakParcalar[id].YerlesimAnahtari].Id).ToList();
            Dictionary<string, KesimNoktasi> baslangiclar = new Dictionary<string, KesimNoktasi>();
            foreach (KesimParcasi parca in kaynak.Parcalar)
            {
                foreach (KesimYoluKaydi yol in parca.Yollar)
                {
                    if (kaynak.OptimizasyonBaslangiclari.TryGetValue(yol.Id, out var kaynakBaslangic))
                    {
                        // Paths are paired by EsYolAnahtari within matching parts. Single throws
                        // when there is no match or more than one.
                        KesimYoluKaydi hedefYol = harita[parca.YerlesimAnahtari].Yollar.Single((KesimYoluKaydi y) => y.EsYolAnahtari == yol.EsYolAnahtari);
                        // If the target path's BaslangicTercihi equals da.jg.F(), or it has a
                        // BaslangicKorumaNedeni, its own Baslangic is kept. Otherwise the source
                        // start is shifted. Example: source reference (100, 0), target reference
                        // (400, 50) and start (120, 10) give (420, 60).
                        baslangiclar.Add(hedefYol.Id, ((hedefYol.BaslangicTercihi == da.jg.F() || !string.IsNullOrEmpty(hedefYol.BaslangicKorumaNedeni)) ? new KesimNoktasi(hedefYol.Baslangic.X, hedefYol.Baslangic.Y) : Tasi(kaynakBaslangic, plaka.ReferansX - kaynak.ReferansX, plaka.ReferansY - kaynak.ReferansY))!);
                    }
                }
            }

            // This is null when the source has no first start point.
            KesimNoktasi? ilkBaslangic = Tasi(kaynak.IlkBaslangicNoktasi, plaka.ReferansX - kaynak.ReferansX, plaka.ReferansY - kaynak.ReferansY);
            // The new values are checked on a temporary plate that shares the target's parts,
            // before anything is assigned.
            KesimHesaplama.IlkBaslangiciDogrula(new KesimPlakasi
            {
                Parcalar = plaka.Parcalar,
                ManuelSira = manuel,
                OptimizasyonSirasi = optimizasyon,
                OptimizasyonBaslangiclari = baslangiclar,
                IlkBaslangicNoktasi = ilkBaslangic
            });
            hazirlanan.Add((plaka, manuel, optimizasyon, baslangiclar, ilkBaslangic));
        }
        foreach (var item in hazirlanan)
        {
            item.Plaka.ManuelSira = item.Manuel;
            item.Plaka.OptimizasyonSirasi = item.Optimizasyon;
            item.Plaka.OptimizasyonBaslangiclari = item.Baslangiclar;
            item.Plaka.IlkBaslangicNoktasi = item.IlkBaslangic;
        }
    }

    /// <summary>
    /// Ungrouped plates (GrupNo 0) are skipped. Each group must contain the plate whose No equals
    /// the GrupNo.
    /// </summary>
    public static void Dogrula(KesimDuzenlemeBelgesi b)
    {
        foreach (IGrouping<int, KesimPlakasi> grup in from p in b.Plakalar
                 where p.GrupNo != 0
                 group p by p.GrupNo)
        {
            // This also throws if two members share that number.
            KesimPlakasi temsilci = grup.SingleOrDefault((KesimPlakasi p) => p.No == grup.Key) ?? throw new InvalidOperationException(da.jg.CX());
            List<int> numaralar = grup.Select((KesimPlakasi p) => p.No).OrderBy((int n) => n).ToList();
            // Example: GrupNo 3 with members 3, 5 and 8 passes. Members 2 and 3 fail, because 2 is
            // smaller than the representative.
            if (temsilci.No != numaralar[0])
            {
                throw new InvalidOperationException(da.jg.Cx());
            }

            // Keys are sorted ordinally so that each member's keys can be compared with
            // SequenceEqual whatever the order of its parts.
            List<string> anahtarlar = temsilci.Parcalar.Select((KesimParcasi p) => p.YerlesimAnahtari).OrderBy((string k) => k, StringComparer.Ordinal)
                .ToList();

            // Empty or duplicate placement keys are rejected, because parts are later matched by
            // this key.
            if (anahtarlar.Any(string.IsNullOrEmpty) || anahtarlar.Distinct().Count() != anahtarlar.Count)
            {
                throw new InvalidOperationException(da.jg.CY());
            }

            foreach (KesimPlakasi plaka in grup)
            {
                // Every member, the representative included, must list the sorted member numbers
                // in GrupPlakalari, for example [3, 5, 8].
                if (
                    !plaka.GrupPlakalari.SequenceEqual(numaralar)
                    || !plaka.Parcalar.Select((KesimParcasi p) => p.YerlesimAnahtari).OrderBy((string k) => k, StringComparer.Ordinal)
                        .SequenceEqual(anahtarlar)
                )
                {
                    throw new InvalidOperationException(da.jg.Cy());
                }

                foreach (KesimParcasi parca in plaka.Parcalar)
                {
                    // Single cannot fail here, because the keys were just shown to equal the
                    // representative's unique keys.
                    KesimParcasi temsilciParca = temsilci.Parcalar.Single((KesimParcasi p) => p.YerlesimAnahtari == parca.YerlesimAnahtari);
                    // Each path needs a non-empty EsYolAnahtari that is unique within its part.
                    // The sorted key, Takim and BaslangicTercihi strings must equal the
                    // representative part's, so paths pair one-to-one whatever their order.
                    if (
                        !parca.Yollar.Any((KesimYoluKaydi y) => string.IsNullOrEmpty(y.EsYolAnahtari))
                        && parca.Yollar.Select((KesimYoluKaydi y) => y.EsYolAnahtari).Distinct().Count() == parca.Yollar.Count
                        && parca.Yollar.Select((KesimYoluKaydi y) => $"{y.EsYolAnahtari}{da.jg.G()}{y.Takim}{da.jg.G()}{y.BaslangicTercihi}")
                            .OrderBy((string s) => s, StringComparer.Ordinal).SequenceEqual(temsilciParca.Yollar.Select((KesimYoluKaydi y) => $"{y.EsYolAnahtari}{da.jg.G()}{y.Takim}{da.jg.G()}{y.BaslangicTercihi}")
                                .OrderBy((string s) => s, StringComparer.Ordinal))
                    )
                    {
                        continue;
                    }

                    throw new InvalidOperationException(da.jg.CZ());
                }
            }
        }
    }

    /// <summary>
    /// Decides whether contour a, shifted by (dx, dy), traces the same closed outline as b, even
    /// when the start vertex or vertex count differs. It checks the signed area, which also
    /// requires the same winding direction, and then checks sampled edge points of each contour
    /// against the other.
    /// </summary>
    public static bool KonturlarAyni(IReadOnlyList<KesimNoktasi> a, IReadOnlyList<KesimNoktasi> b, double dx, double dy)
    {
        static double Alan(IReadOnlyList<KesimNoktasi> c)
        {
            // Sum of cross products relative to c[0], which is twice the signed area. The modulo
            // wraps the last vertex back to the first.
            return Enumerable.Range(0, c.Count).Sum((int i) =>
                (c[i].X - c[0].X) * (c[(i + 1) % c.Count].Y - c[0].Y) - (c[(i + 1) % c.Count].X - c[0].X) * (c[i].Y - c[0].Y)
            );
        }

        static IEnumerable<KesimNoktasi> KontrolNoktalari(IReadOnlyList<KesimNoktasi> c)
        {
            // Samples every edge, the closing one included, at 0, 0.25, 0.5 and 0.75 of its
            // length, giving four points per vertex.
            return Enumerable.Range(0, c.Count).SelectMany((int i) => new double[4] { 0.0, 0.25, 0.5, 0.75 }.Select((double t) => new KesimNoktasi(c[i].X + (c[(i + 1) % c.Count].X - c[i].X) * t, c[i].Y + (c[(i + 1) % c.Count].Y - c[i].Y) * t)));
        }

        // Fewer than three vertices never makes a closed-contour match.
        if (a.Count < 3 || b.Count < 3)
        {
            return false;
        }

        IReadOnlyList<KesimNoktasi> tasinan = Tasi(a, dx, dy);
        double tasinanAlan = Alan(tasinan);
        double hedefAlan = Alan(b);
        // The tolerance is 0.01 or 1E-08 of the shifted area, whichever is larger. For example, an
        // area of 2,000,000 allows a difference of 0.02.
        if (Math.Abs(tasinanAlan - hedefAlan) > Math.Max(0.01, Math.Abs(tasinanAlan) * 1E-08))
        {
            return false;
        }

        // The check runs in both directions, so one outline lying on only part of the other does
        // not match.
        if (KontrolNoktalari(tasinan).Any((KesimNoktasi p) => !PolikonturUzerindeMi(p, b)))
        {
            return false;
        }

        if (KontrolNoktalari(b).Any((KesimNoktasi p) => !PolikonturUzerindeMi(p, tasinan)))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns true when p lies within the 1E-06 UzaklikKaresi tolerance of any edge, the closing
    /// edge from the last vertex to the first included.
    /// </summary>
    internal static bool PolikonturUzerindeMi(KesimNoktasi p, IReadOnlyList<KesimNoktasi> c)
    {
        for (int i = 0; i < c.Count; i++)
        {
            KesimNoktasi a = c[i];
            KesimNoktasi b = c[(i + 1) % c.Count];
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double uzunlukKaresi = dx * dx + dy * dy;
            // Projects p onto the edge and clamps it to the segment. For example, a=(0,0),
            // b=(10,0) and p=(15,1) give t=1.5, clamped to 1, which is endpoint b. An edge of
            // near-zero length uses a itself.
            double t = ((uzunlukKaresi > 1E-12) ? Math.Clamp((((p.X - a.X) * dx + (p.Y - a.Y) * dy) / uzunlukKaresi), 0.0, 1.0) : 0.0);
            if (p.UzaklikKaresi(new KesimNoktasi(a.X + t * dx, a.Y + t * dy)) <= 1E-06)
            {
                return true;
            }
        }

        return false;
    }
}
