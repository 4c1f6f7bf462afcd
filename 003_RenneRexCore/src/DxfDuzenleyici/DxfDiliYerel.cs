/*
 * Holds two kinds of constants: the names of start preferences, which are compared with a path's
 * preference, and fixed Turkish error messages whose values are the display text itself rather
 * than lookup keys.
 */
namespace RenneRex.Core.DxfDuzenleyici;

/// <summary>
/// Başlangıç tercihlerinin adları ve kesim motorunun yerel (Türkçe) hata iletileri.
/// </summary>
public static class DxfDiliYerel
{
    public const string Kose = "CORNER";
    public const string KenarOrtasi = "EDGE";
    public const string AcikUc = "OPEN_END";
    /// <summary>
    /// The optimiser treats a path whose start preference equals this value like a protected one:
    /// it keeps its current start instead of choosing among its candidates.
    /// </summary>
    public const string Kapali = "CLOSED";

    /// <summary>
    /// Unlike AppText keys, these strings are shown as they stand, so editing one changes the
    /// message itself.
    /// </summary>
    public const string OptimizeIdsiEksikVeyaMukerrer = "Optimizasyon sırasında eksik, yabancı veya tekrarlanan parça var.";
    public const string ManuelSiraIdsiEksikVeyaMukerrer = "Elle verilen sırada yabancı veya tekrarlanan parça var.";
    public const string AdaylarVeyaReferansIyiTanimlanmadi = "Başlangıç adayları veya referans noktası geçersiz.";
    public const string AdayBulunamadi = "Geçerli başlangıç adayı bulunamadı.";
    public const string OptimizasyonBaslangiclariEksikVeyaFazla = "Optimizasyon başlangıçları yolların tamamını tam bir kez kapsamıyor.";
    public const string KesimBaslangiciUygunDegil = "Seçilen kesim başlangıcı yolun adayları arasında değil.";
    public const string AcikUcBaslangicKonturTutarsiz = "Açık uçlu yolun konturu, girişi ve çıkışı birbiriyle tutarsız.";
    public const string IlkBaslangicAdayUzaklikliVeyaGecersiz = "İlk başlangıç noktası ilk parçanın adaylarından biri değil.";
    public const string KesimHareketNoktasiEksik = "Yolun başlangıç, giriş veya çıkış noktası eksik.";
    public const string AcikUcKesimDonusumuDesteklenmiyor = "Açık uçlu yol yalnızca uçları değiştirilerek başlatılabilir.";
}
