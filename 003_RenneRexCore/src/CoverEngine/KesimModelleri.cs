/*
 * Holds the data shapes for cut planning: points, edges, paths, parts and plates, plus a document
 * type holding plates, path orders, tool routes and other settings, and per-tool before and after
 * figures. The only logic is squared distance, a plate's label and ordered parts, and the derived
 * gain values.
 */
namespace RenneRex.Core.CoverEngine;
/// <summary>
/// UzaklikKaresi skips the square root, so a caller's 1e-6 limit means 1e-3 in distance.
/// </summary>
public sealed class KesimNoktasi{public double X{get;set;}public double Y{get;set;}public KesimNoktasi(){}public KesimNoktasi(double x,double y){X=x;Y=y;}public double UzaklikKaresi(KesimNoktasi p)=>(X-p.X)*(X-p.X)+(Y-p.Y)*(Y-p.Y);}
/// <summary>
/// Uzunluk is stored, not derived from Bas and Son; the merge test and the longest-edge choice read
/// it as given.
/// </summary>
public sealed class KesimKenari{public KesimNoktasi Bas{get;set;}=null!;public KesimNoktasi Son{get;set;}=null!;public bool Dogru{get;set;}public double Uzunluk{get;set;}}
/// <summary>
/// SablonSira starts at -1, meaning no template order, and in that case IlkSira is used for
/// sorting.
/// </summary>
public sealed class KesimYoluKaydi{public string Id{get;set;}=null!;public int Operasyon{get;set;}public int AltOperasyon{get;set;}public int IlkSira{get;set;}public bool KonturSablondanAlindi{get;set;}public int SablonSira{get;set;}=-1;public string EsYolAnahtari{get;set;}=null!;public int KesimGrubu{get;set;}public string Takim{get;set;}=null!;public string TakimAnahtari{get;set;}=null!;public bool YalnizSira{get;set;}public string IslemPaketi{get;set;}=null!;public string BaslangicTercihi{get;set;}=null!;public string BaslangicKorumaNedeni{get;set;}=null!;public string IslemeImzasi{get;set;}=null!;public KesimNoktasi Baslangic{get;set;}=null!;public KesimNoktasi Giris{get;set;}=null!;public KesimNoktasi Cikis{get;set;}=null!;public List<KesimNoktasi> Adaylar{get;set;}=[];public List<KesimNoktasi> Kontur{get;set;}=[];public KesimYolSureVerisi SureVerisi{get;set;}=null!;}
public sealed class KesimParcasi{public string Id{get;set;}=null!;public string Ad{get;set;}=null!;public int OtomatikSira{get;set;}public List<KesimNoktasi> Kontur{get;set;}=[];public List<KesimYoluKaydi> Yollar{get;set;}=[];public string YerlesimAnahtari{get;set;}=null!;public string NestingKimligi{get;set;}=null!;public override string ToString()=>Ad;}
/// <summary>
/// ToString shows one plate label, or joins all group plates and appends their count.
/// SiraliParcalar recomputes the order on every call and throws on unknown or repeated ids.
/// </summary>
public sealed class KesimPlakasi{public int No{get;set;}public int GrupNo{get;set;}public List<int> GrupPlakalari{get;set;}=[];public List<KesimNoktasi> Kontur{get;set;}=[];public double ReferansX{get;set;}public double ReferansY{get;set;}public List<KesimParcasi> Parcalar{get;set;}=[];public List<string> ManuelSira{get;set;}=[];public List<string> OptimizasyonSirasi{get;set;}=[];public Dictionary<string,KesimNoktasi> OptimizasyonBaslangiclari{get;set;}=new();public KesimNoktasi? IlkBaslangicNoktasi{get;set;}public override string ToString()=>GrupPlakalari.Count<=1?FizibSinyal.PlakaOneki+No:string.Join(FizibSinyal.GrupAraci,GrupPlakalari.Select(n=>FizibSinyal.PlakaOneki+n))+$"{FizibSinyal.GrupKopru}{GrupPlakalari.Count}{FizibSinyal.GrupKapanis}";public List<KesimParcasi> SiraliParcalar()=>KesimHesaplama.Sirala(Parcalar,ManuelSira,OptimizasyonSirasi);}
public sealed class KesimDuzenlemeBelgesi
{
    /// <summary>
    /// A new document starts with Surum 2 and VeriAktarimYontemi set to GoreliSaat. PostSureleri
    /// starts as a new record, while CamSureleri stays null.
    /// </summary>
    public int Surum{get;set;}=2;
    public int ProjeId{get;set;}
    public string MakineId{get;set;}=null!;
    public string ArdDosyasi{get;set;}=null!;
    public string ArdSha256{get;set;}=null!;
    public long ArdBoyutu{get;set;}
    public long ArdSonYazmaUtcTicks{get;set;}
    public string NcDosyasi{get;set;}=null!;
    public string PostYolu{get;set;}=null!;
    public string NcAdi{get;set;}=null!;
    public bool NcParcala{get;set;}
    public List<string> NcCiktilari{get;set;}=[];
    public string BaslangicKodu{get;set;}=null!;
    public string BitisKodu{get;set;}=null!;
    public DateTime KayitZamani{get;set;}
    public string VeriAktarimYontemi{get;set;}=FizibSinyal.GoreliSaat;
    public bool KabaBitisHazir{get;set;}
    public bool AcikUcVerileriHazir{get;set;}
    public bool TumTakimVerileriHazir{get;set;}
    public int KabaBitisAtlanan{get;set;}
    public List<KesimPlakasi> Plakalar{get;set;}=[];
    public List<string> TumYolSirasi{get;set;}=[];
    public List<KesimTakimRotasi> TakimRotalari{get;set;}=[];
    public List<KesimOtomatikEvre> KabaBitisEvreleri{get;set;}=[];
    public List<KesimTakimKazanci> TakimKazanclari{get;set;}=[];
    public KesimCamSureKaydi? CamSureleri{get;set;}
    public KesimPostSureKaydi? PostSureleri{get;set;}=new();
}
/// <summary>
/// Plan is created empty, so a new instance never has a null Plan.
/// </summary>
public sealed class KesimOtomatikEvre{public string EsEvreAnahtari{get;set;}=null!;public int TemsilciPlakaNo{get;set;}public KesimPlakasi Plan{get;set;}=new();}
public sealed class KesimTakimKazanci
{
    public string Takim{get;set;}=null!;
    public double OnceMm{get;set;}
    public double SonraMm{get;set;}
    public double? KesimDalisSaniye{get;set;}
    public double? OnceSaniye{get;set;}
    public double? SonraSaniye{get;set;}
    public double? BosHareketKazancSaniye{get;set;}
    /// <summary>
    /// Formatting goes through KesimSureTahmini.Bicimlendir, which receives null when a time is
    /// unknown.
    /// </summary>
    public string OnceSure=>KesimSureTahmini.Bicimlendir(OnceSaniye);
    public string SonraSure=>KesimSureTahmini.Bicimlendir(SonraSaniye);
    /// <summary>
    /// When both times are known the gain is their difference; otherwise BosHareketKazancSaniye is
    /// shown.
    /// </summary>
    public string KazancSure=>KesimSureTahmini.Bicimlendir(OnceSaniye.HasValue&&SonraSaniye.HasValue?OnceSaniye.Value-SonraSaniye.Value:BosHareketKazancSaniye);
    public double OnceMetre=>OnceMm/1000;
    public double SonraMetre=>SonraMm/1000;
    public double KazancMetre=>(OnceMm-SonraMm)/1000;
    /// <summary>
    /// Gives the percent drop in distance, or 0 when OnceMm is not positive. Example: 2000 mm
    /// before and 1500 after give KazancMetre 0.5 and Azalma 25.
    /// </summary>
    public double Azalma=>OnceMm>0?100*(OnceMm-SonraMm)/OnceMm:0;
}
