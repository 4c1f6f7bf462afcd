using System.Diagnostics;
using RenneRex.Core.DxfDuzenleyici;

namespace RenneRex.Core.CoverEngine;

/// <summary>
/// Takım bloklarının parça sırasını ve yol başlangıçlarını boş hareketi kısaltacak şekilde
/// iyileştirir ve sonucu takım rotası olarak belgeye kaydeder.
/// </summary>
public static class KesimOptimizasyonu
{
    private readonly record struct Aday(KesimNoktasi Bas, KesimNoktasi Giris, KesimNoktasi Cikis);

    /// <summary>
    /// A part's paths stay together in IlkSira order and only whole parts move, so order-only
    /// packets stay whole. A block's new route is kept only when it is shorter than the route it
    /// had. The search stops at the budget and throws on cancellation; with the same seed it gives
    /// the same result whenever it finishes within the budget.
    /// </summary>
    public static KesimOptimizasyonSonucu Hesapla(KesimDuzenlemeBelgesi belge, TimeSpan sure,
        IProgress<KesimOptimizasyonIlerlemesi>? ilerleme = null, CancellationToken iptal = default, int tohum = 0)
    {
        var saat = Stopwatch.StartNew();
        var bloklar = KesimTakimRotalari.Olustur(belge);
        var once = KesimSureTahmini.Mesafeler(belge).Values.Sum();
        var rastgele = new Random(tohum);
        var sonraTahmini = once;
        long deneme = 0;
        var degisen = 0;
        var sonrakiBildirim = 0.0;
        bool Doldu() => saat.Elapsed >= sure;
        void Bildir(bool zorla = false)
        {
            // Progress is reported at most every 0.25 seconds unless forced.
            if (!zorla && saat.Elapsed.TotalSeconds < sonrakiBildirim) return;
            sonrakiBildirim = saat.Elapsed.TotalSeconds + 0.25;
            ilerleme?.Report(new KesimOptimizasyonIlerlemesi
            {
                Saniye = saat.Elapsed.TotalSeconds, Sinir = sure.TotalSeconds, GrupSayisi = bloklar.Count,
                Deneme = deneme, OnceMm = once, SonraMm = sonraTahmini
            });
        }

        Bildir(true);
        foreach (var blok in bloklar)
        {
            iptal.ThrowIfCancellationRequested();
            var plan = blok.Plan;
            var mevcut = plan.SiraliParcalar();
            var yollar = mevcut.ToDictionary(p => p.Id, p => p.Yollar.OrderBy(y => y.IlkSira).ToArray());
            // A protected, fixed or Dokunma path keeps its start; every other path chooses among
            // its candidates, with the entry and exit that each candidate gives.
            var adaylar = yollar.Values.SelectMany(y => y).ToDictionary(y => y.Id, y => Baslangiclar(y)
                .Select(a => Hareket(y, a)).ToArray());
            var eldeki = mevcut.SelectMany(p => yollar[p.Id])
                .Select(y => Hareket(y, plan.OptimizasyonBaslangiclari.GetValueOrDefault(y.Id) ?? y.Baslangic)).ToArray();
            var baslangic = Enumerable.Range(1, Math.Max(0, eldeki.Length - 1)).Sum(i => Uzaklik(eldeki[i - 1].Cikis, eldeki[i].Giris));

            (double Mesafe, Dictionary<string, KesimNoktasi> Baslangiclar) Degerlendir(IReadOnlyList<KesimParcasi> sira)
            {
                deneme++;
                // Dynamic programming over the path sequence: each path's candidate costs the
                // cheapest way to reach its entry from an exit of the previous path's candidates.
                var dizi = sira.SelectMany(p => yollar[p.Id]).ToArray();
                var maliyet = new double[adaylar[dizi[0].Id].Length];
                var izler = new List<int[]>();
                for (var i = 1; i < dizi.Length; i++)
                {
                    var onceki = adaylar[dizi[i - 1].Id];
                    var simdiki = adaylar[dizi[i].Id];
                    var yeni = new double[simdiki.Length];
                    var iz = new int[simdiki.Length];
                    for (var j = 0; j < simdiki.Length; j++)
                    {
                        yeni[j] = double.PositiveInfinity;
                        for (var k = 0; k < onceki.Length; k++)
                        {
                            var deger = maliyet[k] + Uzaklik(onceki[k].Cikis, simdiki[j].Giris);
                            if (deger < yeni[j]) { yeni[j] = deger; iz[j] = k; }
                        }
                    }
                    maliyet = yeni;
                    izler.Add(iz);
                }
                var son = Array.IndexOf(maliyet, maliyet.Min());
                var toplam = maliyet[son];
                var secim = new Dictionary<string, KesimNoktasi>();
                for (var i = dizi.Length - 1; i >= 0; i--)
                {
                    secim[dizi[i].Id] = adaylar[dizi[i].Id][son].Bas;
                    if (i > 0) son = izler[i - 1][son];
                }
                return (toplam, secim);
            }

            var enIyi = Degerlendir(mevcut);
            var enIyiSira = mevcut.ToArray();
            void Dene(IReadOnlyList<KesimParcasi> sira)
            {
                iptal.ThrowIfCancellationRequested();
                var sonuc = Degerlendir(sira);
                // The 1e-6 margin keeps rounding noise from replacing a route with an equal one.
                if (sonuc.Mesafe + 1e-6 < enIyi.Mesafe) { enIyi = sonuc; enIyiSira = sira.ToArray(); }
                Bildir();
            }

            // Single-path parts get the engine's own candidate orders: all orders for small
            // blocks, sweeps, nearest-neighbour seeds and relocation for larger ones.
            if (mevcut.All(p => p.Yollar.Count == 1))
            {
                foreach (var rota in KesimCizgiBloklari.Rotalar(mevcut, Doldu))
                {
                    if (Doldu()) break;
                    Dene(rota.Parcalar);
                }
                // Parts that share a cover key are kept together, each group in its shortest
                // order, the groups in the order of their first part.
                if (!Doldu() && KesimCizgiBloklari.Grupla(mevcut.ToArray()) is { } gruplar)
                    Dene(gruplar.OrderBy(g => g.Min(p => mevcut.IndexOf(p)))
                        .SelectMany(g => KesimCizgiBloklari.Rotalar(g, Doldu)[0].Parcalar).ToArray());
            }

            // Nearest neighbour from up to 16 seed parts: the next part is the one whose first
            // path has the candidate entry nearest the current exit.
            var n = mevcut.Count;
            foreach (var tohumParca in Enumerable.Range(0, Math.Min(n, 16)).Select(i => mevcut[i * (n - 1) / Math.Max(1, Math.Min(n, 16) - 1)]).Distinct())
            {
                if (Doldu()) break;
                var sira = new List<KesimParcasi> { tohumParca };
                var kalan = mevcut.Where(p => !ReferenceEquals(p, tohumParca)).ToList();
                var cikis = Yuru(tohumParca, null);
                while (kalan.Count > 0)
                {
                    var nokta = cikis;
                    var sonraki = kalan.MinBy(p => adaylar[yollar[p.Id][0].Id].Min(a => Uzaklik(nokta, a.Giris)))!;
                    kalan.Remove(sonraki);
                    sira.Add(sonraki);
                    cikis = Yuru(sonraki, cikis);
                }
                Dene(sira);
            }

            // Seeded swaps and segment reversals refine the best order, a bounded number of times.
            for (var tur = 0; n > 1 && tur < Math.Min(4000, 200 * n) && !Doldu(); tur++)
            {
                var sira = enIyiSira.ToArray();
                int a = rastgele.Next(n), b = rastgele.Next(n);
                if (a == b) continue;
                if (rastgele.Next(2) == 0) (sira[a], sira[b]) = (sira[b], sira[a]);
                else Array.Reverse(sira, Math.Min(a, b), Math.Abs(a - b) + 1);
                Dene(sira);
            }

            if (enIyi.Mesafe + 1e-6 < baslangic)
            {
                plan.ManuelSira = [];
                plan.OptimizasyonSirasi = enIyiSira.Select(p => p.Id).ToList();
                plan.OptimizasyonBaslangiclari = enIyi.Baslangiclar;
                sonraTahmini -= baslangic - enIyi.Mesafe;
                degisen++;
            }
            Bildir();

            // Walks a part's paths from the given exit, each path starting at the candidate
            // nearest the point reached, and returns the last exit.
            KesimNoktasi Yuru(KesimParcasi parca, KesimNoktasi? nokta)
            {
                foreach (var yol in yollar[parca.Id])
                {
                    var secilen = nokta is null ? adaylar[yol.Id][0] : adaylar[yol.Id].MinBy(a => Uzaklik(nokta, a.Giris));
                    nokta = secilen.Cikis;
                }
                return nokta!;
            }
        }

        iptal.ThrowIfCancellationRequested();
        KesimTakimRotalari.Kaydet(belge, bloklar);
        var sonra = KesimSureTahmini.Mesafeler(belge).Values.Sum();
        sonraTahmini = sonra;
        Bildir(true);
        return new KesimOptimizasyonSonucu
        {
            Belge = belge, OnceMm = once, SonraMm = sonra, Saniye = saat.Elapsed.TotalSeconds, Deneme = deneme,
            GrupSayisi = bloklar.Count, DegisenGrup = degisen, IsciSayisi = 1
        };
    }

    /// <summary>A start with the entry and exit it gives the path.</summary>
    private static Aday Hareket(KesimYoluKaydi y, KesimNoktasi bas) =>
        new(bas, KesimHesaplama.HareketNoktasi(y, bas, false), KesimHesaplama.HareketNoktasi(y, bas, true));

    private static IReadOnlyList<KesimNoktasi> Baslangiclar(KesimYoluKaydi y) =>
        !string.IsNullOrEmpty(y.BaslangicKorumaNedeni) || y.BaslangicTercihi == BaslangicTercihleri.Dokunma()
            || y.BaslangicTercihi == DxfDiliYerel.Kapali || y.Adaylar.Count == 0
            ? [y.Baslangic] : y.Adaylar;

    private static double Uzaklik(KesimNoktasi a, KesimNoktasi b) => Math.Sqrt(a.UzaklikKaresi(b));
}
