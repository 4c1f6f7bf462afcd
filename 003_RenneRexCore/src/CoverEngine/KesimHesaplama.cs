/*
 * Orders a plate's parts and paths and works out where each path starts and where its exit point
 * then lies. Sirala layers the optimised and manual orders over the automatic one, and YolSirasi
 * flattens one cut group into paths. AdaylariBul turns edges into start candidates. Onizleme
 * chains each group's starts, using HareketNoktasi and TegetYon to move a path's exit along with
 * its start. Onizleme and IlkBaslangiciBul both run IlkBaslangiciDogrula before choosing any
 * start.
 */
using RenneRex.Core.DxfDuzenleyici;

namespace RenneRex.Core.CoverEngine;

public static class KesimHesaplama
{
    public static List<KesimParcasi> Sirala(
        IEnumerable<KesimParcasi> parcalar,
        IEnumerable<string> secilenler,
        IEnumerable<string>? optimize = null
    )
    {
        // OrderBy is stable, so parts with equal OtomatikSira keep their input order. ToDictionary
        // throws if two parts share an Id.
        var liste = parcalar.OrderBy(p => p.OtomatikSira).ToList();
        var sozluk = liste.ToDictionary(p => p.Id);

        var optimizeListesi = optimize?.ToList() ?? [];
        if (optimizeListesi.Distinct().Count() != optimizeListesi.Count
            || optimizeListesi.Any(id => !sozluk.ContainsKey(id)))
        {
            throw new InvalidOperationException(DxfDiliYerel.OptimizeIdsiEksikVeyaMukerrer);
        }

        var otomatikKume = optimizeListesi.ToHashSet();
        // Optimised ids go first in their listed order and the rest keep automatic order; the
        // manual list is then put in front the same way. Example: automatic A,B,C,D with optimise
        // [C,A] and manual [D] gives D,C,A,B.
        liste = optimizeListesi
            .Select(id => sozluk[id])
            .Concat(liste.Where(p => !otomatikKume.Contains(p.Id)))
            .ToList();

        var manuelListesi = secilenler.ToList();
        if (manuelListesi.Distinct().Count() != manuelListesi.Count
            || manuelListesi.Any(id => !sozluk.ContainsKey(id)))
        {
            throw new InvalidOperationException(DxfDiliYerel.ManuelSiraIdsiEksikVeyaMukerrer);
        }

        var kume = manuelListesi.ToHashSet();
        return manuelListesi
            .Select(id => sozluk[id])
            .Concat(liste.Where(p => !kume.Contains(p.Id)))
            .ToList();
    }

    public static KesimNoktasi EnYakin(IEnumerable<KesimNoktasi> adaylar, KesimNoktasi referans)
    {
        if (referans is null || !double.IsFinite(referans.X) || !double.IsFinite(referans.Y))
        {
            throw new InvalidOperationException(DxfDiliYerel.AdaylarVeyaReferansIyiTanimlanmadi);
        }

        // Non-finite candidates are ignored. Among equally near candidates the first in
        // enumeration order wins, and an empty remainder throws.
        return adaylar
            .Where(p => double.IsFinite(p.X) && double.IsFinite(p.Y))
            .OrderBy(p => p.UzaklikKaresi(referans))
            .FirstOrDefault()
            ?? throw new InvalidOperationException(DxfDiliYerel.AdayBulunamadi);
    }

    public static List<KesimYoluKaydi> YolSirasi(KesimPlakasi plaka, int grup)
    {
        var secilenler = plaka.ManuelSira.ToHashSet();
        var parcalar = plaka.SiraliParcalar()
            .Where(p => p.Yollar.Any(y => y.KesimGrubu == grup))
            .ToList();

        if (plaka.OptimizasyonSirasi.Count > 0)
        {
            return parcalar
                .SelectMany(p => p.Yollar.Where(y => y.KesimGrubu == grup).OrderBy(YolSiraAnahtari))
                .ToList();
        }

        // Without an optimisation order, manual parts come first in SiraliParcalar's order. The
        // others follow by the smallest key among their paths in this group, and Min never sees an
        // empty set because of the filter above.
        return parcalar
            .Where(p => secilenler.Contains(p.Id))
            .Concat(parcalar
                .Where(p => !secilenler.Contains(p.Id))
                .OrderBy(p => p.Yollar.Where(y => y.KesimGrubu == grup).Min(YolSiraAnahtari))
            )
            .SelectMany(p => p.Yollar.Where(y => y.KesimGrubu == grup).OrderBy(YolSiraAnahtari))
            .ToList();
    }

    /// <summary>
    /// SablonSira defaults to -1, and any negative value falls back to IlkSira.
    /// </summary>
    private static int YolSiraAnahtari(KesimYoluKaydi yol) =>
        yol.SablonSira < 0 ? yol.IlkSira : yol.SablonSira;

    public static List<KesimNoktasi> AdaylariBul(IEnumerable<KesimKenari> elemanlar, string tercih)
    {
        // Edges of length 1e-5 or less are dropped and the rest are copied, so merging never
        // changes the caller's edges.
        var kenarlar = elemanlar
            .Where(e => e.Uzunluk > 1e-5)
            .Select(e => new KesimKenari
            {
                Bas = e.Bas,
                Son = e.Son,
                Dogru = e.Dogru,
                Uzunluk = e.Uzunluk
            })
            .ToList();

        bool birlesti;
        do
        {
            birlesti = false;
            for (var i = 0; i < kenarlar.Count && kenarlar.Count > 1; i++)
            {
                var j = (i + 1) % kenarlar.Count;
                var a = kenarlar[i];
                var b = kenarlar[j];
                var adx = a.Son.X - a.Bas.X;
                var ady = a.Son.Y - a.Bas.Y;
                var bdx = b.Son.X - b.Bas.X;
                var bdy = b.Son.Y - b.Bas.Y;
                // Two edges merge when both are straight, touch within 1e-3 (squared 1e-6), have a
                // cross product within 1e-6 of the product of their lengths, and point the same
                // way.
                if (a.Dogru
                    && b.Dogru
                    && a.Son.UzaklikKaresi(b.Bas) <= 1e-6
                    && Math.Abs(adx * bdy - ady * bdx)
                        <= 1e-6 * a.Uzunluk * b.Uzunluk
                    && adx * bdx + ady * bdy > 0)
                {
                    var birlesmis = new KesimKenari
                    {
                        Bas = a.Bas,
                        Son = b.Son,
                        Dogru = true,
                        Uzunluk = a.Uzunluk + b.Uzunluk
                    };
                    // When the last edge merges with the first, the merged edge stays at the end
                    // and index 0 is removed. Every merge restarts the scan, which repeats until a
                    // full pass finds none.
                    if (j == 0)
                    {
                        kenarlar[i] = birlesmis;
                        kenarlar.RemoveAt(0);
                    }
                    else
                    {
                        kenarlar[i] = birlesmis;
                        kenarlar.RemoveAt(j);
                    }

                    birlesti = true;
                    break;
                }
            }
        } while (birlesti);

        List<KesimNoktasi> sonuc;
        if (tercih == DxfDiliYerel.Kose)
        {
            // Corner mode takes the start of every remaining edge, arcs included, but only if at
            // least one edge is straight.
            sonuc = kenarlar.Any(k => k.Dogru)
                ? kenarlar.Select(k => k.Bas).ToList()
                : [];
        }
        else if (tercih == DxfDiliYerel.KenarOrtasi)
        {
            var duzKenarlar = kenarlar.Where(k => k.Dogru).ToList();
            var enUzun = duzKenarlar.Select(k => k.Uzunluk).DefaultIfEmpty(0).Max();
            // Only straight edges within max(0.01, longest*1e-5) of the longest edge count. With a
            // longest edge of 100 the tolerance is 0.01, and with 5000 it is 0.05.
            sonuc = duzKenarlar
                .Where(k => Math.Abs(k.Uzunluk - enUzun) <= Math.Max(0.01, enUzun * 1e-5))
                .Select(k => new KesimNoktasi((k.Bas.X + k.Son.X) / 2, (k.Bas.Y + k.Son.Y) / 2))
                .ToList();
        }
        else
        {
            return [];
        }

        var tekil = new List<KesimNoktasi>();
        foreach (var aday in sonuc)
        {
            // A point closer than 1e-3 to an earlier kept point is dropped, so the first one wins.
            if (!tekil.Any(x => x.UzaklikKaresi(aday) < 1e-6))
            {
                tekil.Add(aday);
            }
        }

        return tekil;
    }

    /// <summary>
    /// Each cut group chains on its own. A part's start is the optimised start if set, else the
    /// candidate nearest the previous exit in that group (not for protected or Kapali
    /// paths), else the chosen first start, else the stored start.
    /// </summary>
    public static Dictionary<string, KesimNoktasi> Onizleme(KesimPlakasi plaka)
    {
        IlkBaslangiciDogrula(plaka);
        var sonuc = new Dictionary<string, KesimNoktasi>();
        var onceki = new Dictionary<int, KesimNoktasi>();
        foreach (var parca in plaka.SiraliParcalar())
        {
            // The path with the highest IlkSira stands for the part, and on ties the last in list
            // order wins. A part with no paths gets no entry.
            var yol = parca.Yollar.OrderBy(y => y.IlkSira).LastOrDefault();
            if (yol is null) continue;
            // No reference means this is the first part of its group, the only case where
            // IlkBaslangiciBul is asked.
            onceki.TryGetValue(yol.KesimGrubu, out var referans);
            var ilk = referans is null ? IlkBaslangiciBul(plaka, yol) : null;
            var secili = plaka.OptimizasyonBaslangiclari.TryGetValue(yol.Id, out var hedef)
                ? hedef
                : referans is not null && yol.Adaylar.Count > 0
                    && yol.BaslangicTercihi != DxfDiliYerel.Kapali && string.IsNullOrEmpty(yol.BaslangicKorumaNedeni)
                    ? EnYakin(yol.Adaylar, referans)
                    : ilk ?? yol.Baslangic;
            sonuc[parca.Id] = secili;
            // Stores the exit point that results from starting at secili, which becomes the
            // reference for the group's next part.
            onceki[yol.KesimGrubu] = HareketNoktasi(yol, secili, true);
        }

        return sonuc;
    }

    /// <summary>
    /// Uses the first manual id, or the first optimisation id when there is no manual order.
    /// </summary>
    public static KesimParcasi? IlkManuelParca(KesimPlakasi plaka) =>
        plaka.Parcalar.FirstOrDefault(p => p.Id
            == (plaka.ManuelSira.FirstOrDefault() ?? plaka.OptimizasyonSirasi.FirstOrDefault()));

    public static List<KesimNoktasi> IlkBaslangicAdaylari(KesimPlakasi plaka)
    {
        var ilkYol = IlkManuelParca(plaka)?.Yollar.OrderBy(y => y.IlkSira).LastOrDefault();
        // Returns the path's own Adaylar list, not a copy. Protected paths and other preferences
        // give an empty list.
        return ilkYol is not null
            && string.IsNullOrEmpty(ilkYol.BaslangicKorumaNedeni)
            && (ilkYol.BaslangicTercihi == DxfDiliYerel.Kose
                || ilkYol.BaslangicTercihi == DxfDiliYerel.KenarOrtasi)
            ? ilkYol.Adaylar
            : [];
    }

    public static void IlkBaslangiciDogrula(KesimPlakasi plaka)
    {
        // The call is made only for its checks, since SiraliParcalar throws on unknown or repeated
        // ids.
        _ = plaka.SiraliParcalar();
        var yollarById = plaka.Parcalar.SelectMany(p => p.Yollar).ToDictionary(y => y.Id);
        // Optimised starts are all or none: when any are present, there must be an optimisation
        // order and exactly one start per path.
        if (plaka.OptimizasyonBaslangiclari.Count > 0
            && (plaka.OptimizasyonSirasi.Count == 0
                || plaka.OptimizasyonBaslangiclari.Count != yollarById.Count))
        {
            throw new InvalidOperationException(DxfDiliYerel.OptimizasyonBaslangiclariEksikVeyaFazla);
        }

        foreach (var (yolId, hedef) in plaka.OptimizasyonBaslangiclari)
        {
            // Each start must lie within 1e-3 of a candidate, or of the stored start when the path
            // is Kapali or protected.
            if (!yollarById.TryGetValue(yolId, out var yol)
                || hedef is null
                || !double.IsFinite(hedef.X)
                || !double.IsFinite(hedef.Y)
                || !((yol.BaslangicTercihi != DxfDiliYerel.Kapali
                        && string.IsNullOrEmpty(yol.BaslangicKorumaNedeni)
                        ? yol.Adaylar
                        : [yol.Baslangic]).Any(p =>
                            p is not null
                            && p.UzaklikKaresi(hedef) < 1e-6)))
            {
                throw new InvalidOperationException(DxfDiliYerel.KesimBaslangiciUygunDegil);
            }
        }

        // An open-end path must be a two-candidate open contour running from entry to
        // exit, with entry and exit differing. Each of these must be a candidate.
        foreach (var yol in yollarById.Values.Where(y => y.BaslangicTercihi == DxfDiliYerel.AcikUc))
        {
            if (yol.Adaylar.Count != 2 || yol.Kontur.Count < 2 || !BaslangicAyni(yol.Baslangic, yol.Giris)
                || !BaslangicAyni(yol.Kontur[0], yol.Giris)
                || !BaslangicAyni(yol.Kontur[^1], yol.Cikis)
                || BaslangicAyni(yol.Giris, yol.Cikis)
                || !yol.Adaylar.Any(n => BaslangicAyni(n, yol.Giris))
                || !yol.Adaylar.Any(n => BaslangicAyni(n, yol.Cikis)))
            {
                throw new InvalidOperationException(DxfDiliYerel.AcikUcBaslangicKonturTutarsiz);
            }
        }

        var nokta = plaka.IlkBaslangicNoktasi;
        if (nokta is null)
        {
            return;
        }

        // The first start point must match one of IlkBaslangicAdaylari, so any point set on a
        // Kapali or protected first path fails.
        if (!double.IsFinite(nokta.X)
            || !double.IsFinite(nokta.Y)
            || !IlkBaslangicAdaylari(plaka).Any(p =>
                p.UzaklikKaresi(nokta) < 1e-6))
        {
            throw new InvalidOperationException(DxfDiliYerel.IlkBaslangicAdayUzaklikliVeyaGecersiz);
        }
    }

    public static KesimNoktasi HareketNoktasi(KesimYoluKaydi yol, KesimNoktasi bas, bool cikis)
    {
        // ?? binds tighter than ?:, so on the entry side Giris falls back to Baslangic.
        var bitis = cikis ? yol.Cikis : yol.Giris ?? yol.Baslangic;
        if (bitis is null || yol.Baslangic is null)
        {
            throw new InvalidOperationException(DxfDiliYerel.KesimHareketNoktasiEksik);
        }

        // An unchanged start keeps the end point, returned as a copy rather than the path's own
        // point.
        if (BaslangicAyni(yol.Baslangic, bas))
        {
            return new KesimNoktasi(bitis.X, bitis.Y);
        }

        // Open-end paths may only flip ends. Starting at the exit swaps entry and exit.
        if (yol.BaslangicTercihi == DxfDiliYerel.AcikUc)
        {
            if (yol.Adaylar.Count != 2 || !BaslangicAyni(bas, yol.Cikis))
            {
                throw new InvalidOperationException(DxfDiliYerel.AcikUcKesimDonusumuDesteklenmiyor);
            }

            var son = cikis ? yol.Giris! : yol.Cikis!;
            return new KesimNoktasi(son.X, son.Y);
        }

        // Otherwise the end point turns with the start. The offset from the stored start to the
        // end is rotated by the angle between the unit tangents at the old and new start, whose
        // dot and cross products are that angle's cosine and sine. Example: tangents (1,0) then
        // (0,1) give cos 0 and sin 1, which turn offset (2,0) into (0,2) from the new start.
        var teget = TegetYon(yol.Kontur, yol.Baslangic);
        var hedefTeget = TegetYon(yol.Kontur, bas);
        var nokta = new KesimNoktasi(bitis.X - yol.Baslangic.X, bitis.Y - yol.Baslangic.Y);
        var cos = teget.X * hedefTeget.X + teget.Y * hedefTeget.Y;
        var sin = teget.X * hedefTeget.Y - teget.Y * hedefTeget.X;
        return new KesimNoktasi(bas.X + nokta.X * cos - nokta.Y * sin, bas.Y + nokta.X * sin + nokta.Y * cos);
    }

    private static bool BaslangicAyni(KesimNoktasi a, KesimNoktasi b)
        => KesimDegisiklikKontrolu.BaslangicAyni(a, b);

    /// <summary>
    /// Applies only to the first part in order. Protected or Kapali paths keep their start.
    /// </summary>
    public static KesimNoktasi? IlkBaslangiciBul(KesimPlakasi plaka, KesimYoluKaydi yol)
    {
        // Returns null, leaving the caller's other rules to choose, unless a first start point is
        // set and yol belongs to the first part and is neither Kapali nor protected.
        if (plaka.IlkBaslangicNoktasi is null
            || yol.BaslangicTercihi == DxfDiliYerel.Kapali
            || !string.IsNullOrEmpty(yol.BaslangicKorumaNedeni)
            || IlkManuelParca(plaka)?.Yollar.Any(y => y.Id == yol.Id) != true)
        {
            return null;
        }

        IlkBaslangiciDogrula(plaka);
        return EnYakin(yol.Adaylar, plaka.IlkBaslangicNoktasi);
    }

    public static KesimNoktasi TegetYon(IReadOnlyList<KesimNoktasi> kontur, KesimNoktasi nokta)
    {
        var enIyiUzaklik = double.MaxValue;
        var enIyiToplam = double.MaxValue;
        var enIyiTeget = new KesimNoktasi(1, 0);
        // The contour is treated as closed, so the last point links back to the first.
        for (var i = 0; i < kontur.Count; i++)
        {
            var a = kontur[i];
            var b = kontur[(i + 1) % kontur.Count];
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            var uzunluk = dx * dx + dy * dy;
            // Segments shorter than 1e-6 are skipped. If no segment remains, the default (1,0) is
            // returned.
            if (uzunluk < 1e-12) continue;

            var oran = Math.Clamp(
                ((nokta.X - a.X) * dx + (nokta.Y - a.Y) * dy) / uzunluk,
                0,
                1);
            var altNokta = new KesimNoktasi(a.X + oran * dx, a.Y + oran * dy);
            var dogrusalUzaklik = nokta.UzaklikKaresi(altNokta);
            var noktaUzaklik = nokta.UzaklikKaresi(a);
            // The nearest segment wins. Near-ties within 1e-8 go to the segment whose start is
            // closest, so at a shared vertex the outgoing segment, which starts there, gives the
            // tangent.
            if (dogrusalUzaklik < enIyiUzaklik - 1e-8
                || Math.Abs(dogrusalUzaklik - enIyiUzaklik) < 1e-8 && noktaUzaklik < enIyiToplam)
            {
                enIyiUzaklik = dogrusalUzaklik;
                enIyiToplam = noktaUzaklik;
                var n = Math.Sqrt(uzunluk);
                enIyiTeget = new KesimNoktasi(dx / n, dy / n);
            }
        }

        return enIyiTeget;
    }
}
