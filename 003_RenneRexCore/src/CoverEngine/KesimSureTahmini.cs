/*
 * Estimates cutting time by starting from imported per-path machine seconds and correcting them by
 * how much the active plan's rapid-travel distance differs from the baseline route. Mesafeler
 * walks each active plate's cutting groups in order and sums, per tool, the straight-line gap from
 * each path's exit to the next path's entry. HazirSure checks the imported data with
 * CamVerisiHazir, sums the seconds with Topla and converts the distance delta to seconds with the
 * rapid speed in mm/min. PlanImzasi hashes the plan's ordering state, so a result is flagged as an
 * estimate when it no longer matches the plan the times were imported for. KarsilastirmaBaslat
 * freezes the current values into the document, and after that the row and total methods report
 * the frozen values as "before" figures.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenneRex.Core.CoverEngine;

/// <summary>
/// Kesim süresi tahmini: içe aktarılmış Alpha Cam sürelerini, etkin planın boş
/// hareket mesafesinin temel rotaya göre farkıyla günceller. Plan imzası içe
/// aktarımdakinden farklıysa sonuç tahmin olarak işaretlenir.
/// </summary>
public static class KesimSureTahmini
{
    /// <summary>
    /// Values under one hour show as m:ss and longer ones as h:mm:ss. Null, NaN, infinity or a
    /// magnitude beyond TimeSpan's range gives a dash. Example: 3725.4 rounds to 3725, which is at
    /// least 3600, so it shows as 1:02:05, and -75 shows as -1:15.
    /// </summary>
    public static string Bicimlendir(double? saniye)
    {
        if (saniye == null ||
            !double.IsFinite(saniye.Value) ||
            Math.Abs(saniye.Value) > TimeSpan.MaxValue.TotalSeconds)
            return "—";

        string isaret = saniye < 0 ? "-" : "";
        // Rounding happens before the hour check, so 3599.6 becomes 3600 and shows as 1:00:00.
        var toplamSaniye = (long)Math.Round(Math.Abs(saniye.Value));
        return toplamSaniye < 3600
            ? $"{isaret}{toplamSaniye / 60}:{toplamSaniye % 60:00}"
            : $"{isaret}{toplamSaniye / 3600}:{toplamSaniye / 60 % 60:00}:{toplamSaniye % 60:00}";
    }

    /// <summary>
    /// Returns an uppercase hex SHA-256 of the active plans serialized as JSON. With temel set, the
    /// manual order, optimization order, first start and chosen starts are replaced by empties, so
    /// the hash describes only the plan numbers.
    /// </summary>
    public static string PlanImzasi(KesimDuzenlemeBelgesi b, bool temel = false)
    {
        // Start overrides are sorted by path id, so the JSON and the hash do not depend on
        // dictionary order.
        var planlar = KesimTakimRotalari.EtkinPlanlar(b).Select(p => new
        {
            p.No,
            ManuelSira = temel ? new List<string>() : p.ManuelSira,
            OptimizasyonSirasi = temel ? new List<string>() : p.OptimizasyonSirasi,
            IlkBaslangicNoktasi = temel ? null : p.IlkBaslangicNoktasi,
            OptimizasyonBaslangiclari = (temel
                ? new Dictionary<string, KesimNoktasi>()
                : p.OptimizasyonBaslangiclari)
                .OrderBy(k => k.Key)
                .Select(k => new { YolId = k.Key, Nokta = k.Value })
        });
        var json = JsonSerializer.Serialize(planlar);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    }

    /// <summary>
    /// Tam plan mesafeleri: temel = indeks sırası, üretilmiş = nihai optimizasyon.
    /// </summary>
    public static Dictionary<string, double> Mesafeler(
        KesimDuzenlemeBelgesi b, bool temel = false, int? plaka = null)
    {
        // Maps each tool name to its total rapid travel in mm. A tool gets a key as soon as one of
        // its paths is visited, even with zero distance. A plate filter that matches nothing gives
        // an empty map.
        var mesafeler = new Dictionary<string, double>();
        foreach (var p in KesimTakimRotalari.EtkinPlanlar(b, temel)
                     .Where(p => plaka == null || p.No == plaka))
        {
            var gruplar = p.Parcalar.SelectMany(x => x.Yollar)
                .Select(y => y.KesimGrubu).Distinct();
            foreach (var kesimGrubu in gruplar)
            {
                // son is reset for each cutting group, so the move from one group's last path to
                // the next group's first path is never counted.
                KesimNoktasi? son = null;
                // The baseline order is each path's IlkSira within the group; otherwise
                // KesimHesaplama.YolSirasi supplies the order.
                var sira = !temel
                    ? KesimHesaplama.YolSirasi(p, kesimGrubu)
                    : p.Parcalar.SelectMany(x => x.Yollar)
                        .Where(y => y.KesimGrubu == kesimGrubu)
                        .OrderBy(y => y.IlkSira).ToList();
                // Chosen starts are only substituted when the plan has a manual or optimization
                // order; otherwise each path keeps its own Baslangic.
                bool optimizasyonVar = !temel && (p.ManuelSira.Count > 0
                    || p.OptimizasyonSirasi.Count > 0);
                foreach (var y in sira)
                {
                    var basKesim = y.Baslangic;
                    // A path whose start preference is "P" keeps its own start. Otherwise a stored
                    // start from OptimizasyonBaslangiclari wins. Failing that, the candidate
                    // nearest the previous exit is used, or for the group's first path the
                    // candidate nearest the plan's first start.
                    if (optimizasyonVar && y.BaslangicTercihi != "P")
                    {
                        if (p.OptimizasyonBaslangiclari.TryGetValue(y.Id, out var secili))
                            basKesim = secili;
                        else
                        {
                            var referans = son ?? KesimHesaplama.IlkBaslangiciBul(p, y);
                            if (referans != null && y.Adaylar.Count > 0)
                                basKesim = KesimHesaplama.EnYakin(y.Adaylar, referans);
                        }
                    }
                    var giris = KesimHesaplama.HareketNoktasi(y, basKesim, false);
                    if (!mesafeler.ContainsKey(y.Takim)) mesafeler[y.Takim] = 0;
                    // The distance is Euclidean: an exit at (0,0) and an entry at (30,40) add 50
                    // mm. It is booked under the tool of the path being entered.
                    if (son != null) mesafeler[y.Takim] += Math.Sqrt(son.UzaklikKaresi(giris));
                    // Entry and exit both come from the same chosen start, so this path's exit is
                    // the reference for the next entry.
                    son = KesimHesaplama.HareketNoktasi(y, basKesim, true);
                }
            }
        }
        return mesafeler;
    }

    /// <summary>
    /// Güncel plan için hazır cam süresi belgesi var mı? Sürüm 2, geçerli temel
    /// rota ve belgedeki yol kimlikleriyle birebir aynı, tekrarsız yol listesi gerekir.
    /// </summary>
    public static bool CamVerisiHazir(KesimDuzenlemeBelgesi b)
    {
        // A null CamSureleri fails the version test. Matching counts, no duplicate ids and equal
        // sets together mean TumYolSirasi must hold exactly these ids, each once.
        var c = b.CamSureleri;
        if (c?.Surum != 2 || c.TemelRotaMm == null) return false;
        if (!c.TemelRotaMm.Values.All(v => double.IsFinite(v) && v >= 0)) return false;
        if (c.Yollar == null
            || !c.Yollar.All(y => y != null && !string.IsNullOrEmpty(y.Id))
            || c.Yollar.Count == 0
            || c.Yollar.Count != b.TumYolSirasi.Count
            || c.Yollar.Count != c.Yollar.Select(y => y.Id).Distinct().Count()) return false;
        var camIdleri = c.Yollar.Select(y => y.Id).ToHashSet();
        return camIdleri.SetEquals(b.TumYolSirasi);
    }

    /// <summary>
    /// Returns null if any value is missing, non-finite or negative, or if the sum overflows to
    /// infinity. An empty sequence sums to 0.
    /// </summary>
    private static double? Topla(IEnumerable<double?> values)
    {
        double toplam = 0;
        foreach (var v in values)
        {
            if (v is not { } deger || !double.IsFinite(deger) || deger < 0)
                return null;
            toplam += deger;
        }
        return double.IsFinite(toplam) ? toplam : null;
    }

    /// <summary>
    /// İçe aktarılmış Alpha Cam süresi; <paramref name="temel"/> değilse güncel plan
    /// ile temel rota arasındaki boş hareket mesafesi farkı boş hareket hızıyla
    /// süreye eklenir. Geçersiz veride null döner.
    /// <paramref name="plaka"/> verilirse yalnızca o plakadaki yollar;
    /// <paramref name="takim"/> verilirse yalnızca o takım.
    /// </summary>
    private static double? HazirSure(KesimDuzenlemeBelgesi b, KesimMakineSureAyarlari ayar,
        int? plaka = null, string? takim = null, bool temel = false)
    {
        if (!CamVerisiHazir(b)) return null;
        var c = b.CamSureleri!;
        // For a plate query, any enabled path without a plate id makes the result null, because
        // its seconds cannot be assigned to a plate.
        if (plaka != null && c.Yollar.Any(y => y.Etkin
            && string.IsNullOrEmpty(y.PlakaKimligi))) return null;
        // Disabled paths are left out. Plate ids are compared as invariant-culture strings of the
        // plate number.
        var hazir = Topla(c.Yollar.Where(y => y.Etkin
            && (plaka == null || y.PlakaKimligi == plaka.Value.ToString(CultureInfo.InvariantCulture))
            && (takim == null || y.Takim == takim)).Select(y => y.AlphaCamSaniye));
        // Baseline requests get the raw imported sum with no distance correction.
        if (temel || hazir == null) return hazir;
        // A plate missing from TemelPlakaRotaMm gives null.
        var temelRota = plaka == null
            ? c.TemelRotaMm : c.TemelPlakaRotaMm.GetValueOrDefault(plaka.Value);
        if (temelRota == null) return null;
        var guncel = Mesafeler(b, plaka: plaka);
        // Without a tool filter, the delta compares totals over all tools. With a tool filter, a
        // missing key counts as 0.
        double delta = takim == null
            ? guncel.Values.Sum() - temelRota.Values.Sum()
            : guncel.GetValueOrDefault(takim) - temelRota.GetValueOrDefault(takim);
        // The correction is 60 × delta mm / speed in mm/min. For example, 1200 extra mm at 6000
        // mm/min adds 12 s, and a shorter route subtracts time. Deltas within 1e-6 mm skip this
        // step, so a non-positive speed only nulls the result when the distance really changed.
        if (Math.Abs(delta) > 1e-6)
        {
            if (ayar.BosHareketMmDk <= 0) return null;
            hazir += 60.0 * delta / ayar.BosHareketMmDk;
        }
        // A correction that drives the time below zero, or makes it non-finite, gives null.
        return hazir is >= 0 && double.IsFinite(hazir.Value) ? hazir : null;
    }

    /// <summary>
    /// Builds one row per distinct plate number, in ascending order. "Before" is the frozen
    /// per-plate value once a comparison has started, otherwise the uncorrected imported sum.
    /// Tahmin is true whenever the imported signature differs from the current plan's, including
    /// when no imported data exists.
    /// </summary>
    public static List<KesimPlakaSureSatiri> PlakaSatirlariniHesapla(
        KesimDuzenlemeBelgesi b, KesimMakineSureAyarlari ayar)
    {
        ayar.Dogrula();
        return b.Plakalar.Select(p => p.No).Distinct().OrderBy(n => n)
            .Select(n => new KesimPlakaSureSatiri
            {
                No = n,
                YolSayisi = b.CamSureleri?.Yollar.Count(
                    y => y.Etkin && y.PlakaKimligi == n.ToString(CultureInfo.InvariantCulture)) ?? 0,
                OnceSaniye = b.CamSureleri?.KarsilastirmaVar ?? false
                    ? b.CamSureleri.KarsilastirmaPlakaSaniye?.GetValueOrDefault(n)
                    : HazirSure(b, ayar, n, temel: true),
                SonraSaniye = HazirSure(b, ayar, n),
                Tahmin = b.CamSureleri?.KaynakPlanImzasi != PlanImzasi(b)
            }).ToList();
    }

    /// <summary>
    /// Mevcut planın hazır cam sürelerini (toplam, takım ve plaka bazında)
    /// karşılaştırma için "önce" değeri olarak dondurur.
    /// </summary>
    public static void KarsilastirmaBaslat(KesimDuzenlemeBelgesi b,
        KesimMakineSureAyarlari ayar)
    {
        ayar.Dogrula();
        // If the data is not ready, nothing is frozen and KarsilastirmaVar keeps its previous
        // value.
        if (!CamVerisiHazir(b)) return;
        b.CamSureleri!.KarsilastirmaVar = true;
        // The frozen values are corrected times for the plan as it is now, not baseline sums.
        b.CamSureleri.KarsilastirmaAlphaCamSaniye = HazirSure(b, ayar);
        // Tool keys come from every imported path with a tool name, enabled or not.
        b.CamSureleri.KarsilastirmaTakimSaniye = b.CamSureleri.Yollar
            .Where(y => !string.IsNullOrEmpty(y.Takim))
            .Select(y => y.Takim).Distinct()
            .ToDictionary(t => t, t => HazirSure(b, ayar, takim: t));
        b.CamSureleri.KarsilastirmaPlakaSaniye = b.Plakalar.Select(p => p.No)
            .Distinct().ToDictionary(n => n, n => HazirSure(b, ayar, plaka: n));
    }

    /// <summary>
    /// Takım kazanımı satırlarını doldurur: güncel plan mesafesi, "Önce" (dondurulmuş
    /// karşılaştırma ya da temel süre), "Sonra" süresi ve boş hareket kazancı.
    /// </summary>
    public static void TakimSatirlariniHesapla(KesimDuzenlemeBelgesi b,
        KesimMakineSureAyarlari ayar)
    {
        ayar.Dogrula();
        // Distances are computed once for the whole document and shared by all rows.
        var mesafeler = Mesafeler(b);
        foreach (var t in b.TakimKazanclari)
        {
            t.SonraMm = mesafeler.GetValueOrDefault(t.Takim);
            t.KesimDalisSaniye = null;
            t.OnceSaniye = b.CamSureleri?.KarsilastirmaVar ?? false
                ? b.CamSureleri.KarsilastirmaTakimSaniye?.GetValueOrDefault(t.Takim)
                : HazirSure(b, ayar, takim: t.Takim, temel: true);
            t.SonraSaniye = HazirSure(b, ayar, takim: t.Takim);
            // OnceMm is read as already stored on the row. Example: 5000 mm before and 3800 mm
            // after at 6000 mm/min gives a 12 s gain. The gain is null when the speed is not
            // positive.
            t.BosHareketKazancSaniye = ayar.BosHareketMmDk > 0
                ? 60.0 * (t.OnceMm - t.SonraMm) / ayar.BosHareketMmDk : null;
        }
    }

    /// <summary>
    /// Applies the same before/after scheme as the row methods to the whole document. SonraTahmin
    /// marks a signature mismatch.
    /// </summary>
    public static KesimToplamSureTahmini Toplam(KesimDuzenlemeBelgesi b, KesimMakineSureAyarlari ayar)
    {
        ayar.Dogrula();
        return new KesimToplamSureTahmini
        {
            OnceSaniye = b.CamSureleri?.KarsilastirmaVar ?? false
                ? b.CamSureleri.KarsilastirmaAlphaCamSaniye : HazirSure(b, ayar, temel: true),
            SonraSaniye = HazirSure(b, ayar),
            SonraTahmin = b.CamSureleri?.KaynakPlanImzasi != PlanImzasi(b),
            Aciklama = "Optimize\u00a0Et sonrası en iyi-çaba etkin planın Alpha Cam süresi; "
                + "yapay zekâ geri dönüş yolları ve tahmin sınırı raporda ayrıca belirtilir."
        };
    }
}

/// <summary>
/// Bir plakadaki takım bloğunun yol sırası ve yol başlangıç noktaları.
/// </summary>
public sealed class KesimTakimRotasi
{
    public string BlokAnahtari { get; set; }
    public int PlakaNo { get; set; }
    /// <summary>
    /// Path ids in cutting order for this block on the plate.
    /// </summary>
    public List<string> YolSirasi { get; set; } = [];
    /// <summary>
    /// Maps a path id to its chosen start point.
    /// </summary>
    public Dictionary<string, KesimNoktasi> Baslangiclar { get; set; } = [];
}

/// <summary>
/// Blok ve desen anahtarına bağlı plaka planı.
/// </summary>
public sealed class KesimTakimArama
{
    public string BlokAnahtari { get; init; }
    public string DesenAnahtari { get; init; }
    /// <summary>
    /// The plate plan found for this block and pattern key pair.
    /// </summary>
    public KesimPlakasi Plan { get; init; }
}
