using System.Globalization;

namespace RenneRex.Core.CoverEngine;

/// <summary>
/// Bir yolun kesim ve dalış uzunlukları; grup plakalarına şablondan kopyalanır.
/// </summary>
public sealed class KesimYolSureVerisi
{
    public double KesimUzunluguMm { get; set; }
    public double DalisUzunluguMm { get; set; }
}

/// <summary>
/// Alpha Cam'den içe aktarılmış yol süreleri, temel rota mesafeleri ve dondurulmuş
/// karşılaştırma değerleri.
/// </summary>
public sealed class KesimCamSureKaydi
{
    public int Surum { get; set; }
    public string? KaynakPlanImzasi { get; set; }
    public List<KesimCamYolSuresi> Yollar { get; set; } = [];
    /// <summary>
    /// Idle travel of the base route in mm, by tool, for the whole document and for each sheet.
    /// </summary>
    public Dictionary<string, double>? TemelRotaMm { get; set; }
    public Dictionary<int, Dictionary<string, double>> TemelPlakaRotaMm { get; set; } = [];
    public bool KarsilastirmaVar { get; set; }
    public double? KarsilastirmaAlphaCamSaniye { get; set; }
    public Dictionary<string, double?>? KarsilastirmaTakimSaniye { get; set; }
    public Dictionary<int, double?>? KarsilastirmaPlakaSaniye { get; set; }
}

/// <summary>
/// Bir yolun Alpha Cam süresi; PlakaKimligi plaka numarasının metnidir.
/// </summary>
public sealed class KesimCamYolSuresi
{
    public string Id { get; set; } = null!;
    public bool Etkin { get; set; }
    public string? PlakaKimligi { get; set; }
    public string Takim { get; set; } = null!;
    public double? AlphaCamSaniye { get; set; }
}

/// <summary>
/// Post işlemcisinin ürettiği süre kaydı.
/// </summary>
public sealed class KesimPostSureKaydi
{
}

public sealed class KesimMakineSureAyarlari
{
    /// <summary>
    /// Idle (rapid) speed in mm per minute; 0 means unknown.
    /// </summary>
    public double BosHareketMmDk { get; set; }

    public void Dogrula()
    {
        if (!double.IsFinite(BosHareketMmDk) || BosHareketMmDk < 0)
            throw new InvalidOperationException(
                "Boş hareket hızı negatif veya sonlu olmayan bir değer olamaz: "
                + BosHareketMmDk.ToString(CultureInfo.InvariantCulture));
    }
}

public sealed class KesimPlakaSureSatiri
{
    public int No { get; set; }
    public int YolSayisi { get; set; }
    public double? OnceSaniye { get; set; }
    public double? SonraSaniye { get; set; }
    public bool Tahmin { get; set; }
}

public sealed class KesimToplamSureTahmini
{
    public double? OnceSaniye { get; set; }
    public double? SonraSaniye { get; set; }
    public bool SonraTahmin { get; set; }
    public string Aciklama { get; set; } = "";
}
