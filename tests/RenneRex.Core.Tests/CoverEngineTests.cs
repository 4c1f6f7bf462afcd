/*
 * Runs the cut-editing engine on tiny documents made of 10 mm square parts and checks the results.
 * The cases are the time report that corrects CAM times by the idle travel saved, the start chosen
 * for a path after an earlier part, the copying of order and starts across a sheet group, and the
 * joint check of rough and finish stages. Parca, Belge, Ardisik, Grup and Evre build the fixtures.
 * Each test then calls the engine's static classes and compares numbers, or the exception message,
 * against da.jg values.
 */
using RenneRex.Core.CoverEngine;
using RenneRex.Core.DxfDuzenleyici;

namespace RenneRex.Core.Tests;

public class CoverEngineTests
{
    static KesimNoktasi N(double x, double y) => new(x, y);

    /// <summary>A 10 mm square part with one path starting at its lower left corner.</summary>
    static KesimParcasi Parca(string id, string yerlesim, double x, double y, int sira, string tercih = "CORNER", string imza = "imza")
    {
        // The contour doubles as the candidate list, so any of the four corners can become the
        // start. Start, entry and exit all sit on the lower left corner (x, y).
        var kontur = new List<KesimNoktasi> { N(x, y), N(x + 10, y), N(x + 10, y + 10), N(x, y + 10) };
        return new KesimParcasi
        {
            Id = id, Ad = id, YerlesimAnahtari = yerlesim, OtomatikSira = sira,
            Yollar =
            [
                new KesimYoluKaydi
                {
                    // Every path uses tool T1 and cut group 1, and the signature defaults to one
                    // shared value, so group and stage checks see matching paths unless a test
                    // changes one.
                    Id = id + "-y", IlkSira = sira, KesimGrubu = 1, Takim = "T1", TakimAnahtari = "T1", EsYolAnahtari = "0",
                    BaslangicTercihi = tercih, IslemeImzasi = imza, Baslangic = N(x, y), Giris = N(x, y), Cikis = N(x, y),
                    Adaylar = kontur, Kontur = kontur
                }
            ]
        };
    }

    static KesimDuzenlemeBelgesi Belge()
    {
        // Part a sits at x=0 and part b at x=40 on sheet 1, with path order a-y then b-y. CAM
        // times sum to 60 + 40 = 100 s, and the base route for T1 is 100 mm both overall and for
        // sheet 1.
        var belge = new KesimDuzenlemeBelgesi
        {
            Plakalar = [new KesimPlakasi { No = 1, Parcalar = [Parca("a", "A", 0, 0, 0), Parca("b", "B", 40, 0, 1)] }],
            TumYolSirasi = ["a-y", "b-y"],
            CamSureleri = new KesimCamSureKaydi
            {
                Surum = 2,
                TemelRotaMm = new() { ["T1"] = 100 },
                TemelPlakaRotaMm = new() { [1] = new() { ["T1"] = 100 } },
                Yollar =
                [
                    new KesimCamYolSuresi { Id = "a-y", Etkin = true, PlakaKimligi = "1", Takim = "T1", AlphaCamSaniye = 60 },
                    new KesimCamYolSuresi { Id = "b-y", Etkin = true, PlakaKimligi = "1", Takim = "T1", AlphaCamSaniye = 40 }
                ]
            },
            TakimKazanclari = [new KesimTakimKazanci { Takim = "T1", OnceMm = 100 }]
        };
        return belge;
    }

    [Fact]
    public void The_time_report_corrects_cam_times_by_the_travel_saved()
    {
        var belge = Belge();
        // 6000 mm/min is 100 mm/s, the rate behind the expected saving.
        var ayar = new KesimMakineSureAyarlari { BosHareketMmDk = 6000 };

        // The plan travels 40 mm where the base route took 100: 60 mm at 6000 mm/min saves 0.6 s.
        var toplam = KesimSureTahmini.Toplam(belge, ayar);
        // The before time is the plain CAM sum, 60 + 40.
        Assert.Equal(100, toplam.OnceSaniye);
        Assert.Equal(99.4, toplam.SonraSaniye!.Value, 6);
        Assert.True(toplam.SonraTahmin);

        // The single sheet row counts both paths and carries the same 100 s and 99.4 s as the
        // total.
        var plaka = Assert.Single(KesimSureTahmini.PlakaSatirlariniHesapla(belge, ayar));
        Assert.Equal((1, 2, 100.0), (plaka.No, plaka.YolSayisi, plaka.OnceSaniye!.Value));
        Assert.Equal(99.4, plaka.SonraSaniye!.Value, 6);

        // This call fills in the tool rows of belge.TakimKazanclari in place, so they are read
        // from the document afterwards. OnceSure shows 100 s as minutes and seconds.
        KesimSureTahmini.TakimSatirlariniHesapla(belge, ayar);
        var takim = belge.TakimKazanclari[0];
        Assert.Equal(40, takim.SonraMm);
        Assert.Equal(0.6, takim.BosHareketKazancSaniye!.Value, 6);
        Assert.Equal("1:40", takim.OnceSure);

        // Starting a comparison makes the current corrected time the new baseline, so the before
        // time now reads 99.4 s.
        KesimSureTahmini.KarsilastirmaBaslat(belge, ayar);
        Assert.Equal(99.4, KesimSureTahmini.Toplam(belge, ayar).OnceSaniye!.Value, 6);
    }

    [Fact]
    public void The_time_report_refuses_bad_speeds_and_incomplete_cam_data()
    {
        var belge = Belge();
        // Negative and NaN idle speeds throw instead of yielding a time.
        Assert.Throws<InvalidOperationException>(() => KesimSureTahmini.Toplam(belge, new KesimMakineSureAyarlari { BosHareketMmDk = -1 }));
        Assert.Throws<InvalidOperationException>(() => KesimSureTahmini.Toplam(belge, new KesimMakineSureAyarlari { BosHareketMmDk = double.NaN }));
        // Travel changed but the idle speed is unknown: no corrected time.
        Assert.Null(KesimSureTahmini.Toplam(belge, new KesimMakineSureAyarlari()).SonraSaniye);

        // Dropping b-y's CAM time leaves the data incomplete, so the before total becomes null
        // rather than a partial sum.
        belge.CamSureleri!.Yollar.RemoveAt(1);
        Assert.False(KesimSureTahmini.CamVerisiHazir(belge));
        Assert.Null(KesimSureTahmini.Toplam(belge, new KesimMakineSureAyarlari { BosHareketMmDk = 6000 }).OnceSaniye);
        // Null formats as a dash, and 3599.6 s rounds up to a full hour.
        Assert.Equal("—", KesimSureTahmini.Bicimlendir(null));
        Assert.Equal("1:00:00", KesimSureTahmini.Bicimlendir(3599.6));
    }

    /// <summary>Part b follows a in one cut group; its stored start is the corner farthest from a's exit.</summary>
    static KesimPlakasi Ardisik(Action<KesimYoluKaydi> kural)
    {
        var b = Parca("b", "B", 40, 0, 1);
        var yol = b.Yollar[0];
        // b's stored start moves to its upper right corner (50,10). That corner is about 51 mm
        // from a's exit at (0,0), against 40 mm for (40,0).
        yol.Baslangic = yol.Giris = yol.Cikis = N(50, 10);
        kural(yol);
        // The order puts a first, so b's start is judged from a's exit.
        return new KesimPlakasi { No = 1, Parcalar = [Parca("a", "A", 0, 0, 0), b], OptimizasyonSirasi = ["a", "b"] };
    }

    [Fact]
    public void Protected_and_closed_paths_keep_their_stored_start_after_an_earlier_part()
    {
        (double, double) Onizle(Action<KesimYoluKaydi> kural)
        {
            var bas = KesimHesaplama.Onizleme(Ardisik(kural))["b"];
            return (bas.X, bas.Y);
        }
        // With no rule the start moves to the nearest corner, (40,0). A protection reason or the
        // closed preference keeps the stored (50,10).
        Assert.Equal((40.0, 0.0), Onizle(_ => { }));
        Assert.Equal((50.0, 10.0), Onizle(y => y.BaslangicKorumaNedeni = "korunan"));
        Assert.Equal((50.0, 10.0), Onizle(y => y.BaslangicTercihi = DxfDiliYerel.Kapali));

        // Rebuilding the blocks from the sheet's order, and updating a saved route from it.
        var plaka = Ardisik(y => y.BaslangicTercihi = DxfDiliYerel.Kapali);
        var belge = new KesimDuzenlemeBelgesi { Plakalar = [plaka], TumYolSirasi = ["a-y", "b-y"], TumTakimVerileriHazir = true };
        // Building the tool routes keeps b-y's stored start in the plan's starts.
        var bas = Assert.Single(KesimTakimRotalari.Olustur(belge)).Plan.OptimizasyonBaslangiclari["b-y"];
        Assert.Equal((50.0, 10.0), (bas.X, bas.Y));
        var rota = new KesimTakimRotasi { PlakaNo = 1, YolSirasi = ["a-y", "b-y"] };
        belge.TakimRotalari.Add(rota);
        // Updating the sizing selection rewrites the saved route's starts from the sheet, and b-y
        // stays at (50,10).
        KesimTakimRotalari.EbatlamaSeciminiGuncelle(belge, plaka);
        Assert.Equal((50.0, 10.0), (rota.Baslangiclar["b-y"].X, rota.Baslangiclar["b-y"].Y));
    }

    /// <summary>
    /// Sheets 1 and 2 form group 1 and hold the same two parts, shifted by ReferansX.
    /// </summary>
    static KesimPlakasi Grup(int no, double referans) => new()
    {
        No = no, GrupNo = 1, GrupPlakalari = [1, 2], ReferansX = referans,
        Parcalar = [Parca("a" + no, "A", referans, 0, 0), Parca("b" + no, "B", referans + 40, 0, 1)]
    };

    [Fact]
    public void Sheet_groups_copy_the_order_and_shifted_starts_to_their_members()
    {
        var kaynak = Grup(1, 0);
        var hedef = Grup(2, 500);
        kaynak.OptimizasyonSirasi = ["b1", "a1"];
        kaynak.OptimizasyonBaslangiclari = new() { ["a1-y"] = N(10, 0), ["b1-y"] = N(50, 10) };
        var belge = new KesimDuzenlemeBelgesi { Plakalar = [kaynak, hedef] };

        // Dogrula must accept the pair before SecimleriYay copies kaynak's selections.
        KesimPlakaGruplari.Dogrula(belge);
        KesimPlakaGruplari.SecimleriYay(belge, kaynak);

        // Order maps by part (b1 to b2), and each start shifts by the 500 mm difference in
        // ReferansX, so (10,0) becomes (510,0).
        Assert.Equal(["b2", "a2"], hedef.OptimizasyonSirasi);
        Assert.Equal((510.0, 0.0), (hedef.OptimizasyonBaslangiclari["a2-y"].X, hedef.OptimizasyonBaslangiclari["a2-y"].Y));
        Assert.Equal((550.0, 10.0), (hedef.OptimizasyonBaslangiclari["b2-y"].X, hedef.OptimizasyonBaslangiclari["b2-y"].Y));
    }

    [Fact]
    public void Sheet_groups_refuse_mismatched_members()
    {
        string Hata(Action action) => Assert.Throws<InvalidOperationException>(action).Message;
        // Removing b2 leaves sheet 2 with one part against two on sheet 1. Dogrula reports this as
        // Cy, and SecimleriYay as Cw.
        var eksik = Grup(2, 500);
        eksik.Parcalar.RemoveAt(1);
        Assert.Equal(da.jg.Cy(), Hata(() => KesimPlakaGruplari.Dogrula(new KesimDuzenlemeBelgesi { Plakalar = [Grup(1, 0), eksik] })));
        var kaynak = Grup(1, 0);
        Assert.Equal(da.jg.Cw(), Hata(() => KesimPlakaGruplari.SecimleriYay(new KesimDuzenlemeBelgesi { Plakalar = [kaynak, eksik] }, kaynak)));
        // Sheet 2 appears without sheet 1 of its group, giving CX.
        var temsilcisiz = Grup(2, 500);
        Assert.Equal(da.jg.CX(), Hata(() => KesimPlakaGruplari.Dogrula(new KesimDuzenlemeBelgesi { Plakalar = [temsilcisiz] })));
        var farkli = Grup(2, 500);
        // One changed start preference makes the members' paths differ, giving CZ.
        farkli.Parcalar[0].Yollar[0].BaslangicTercihi = "EDGE";
        Assert.Equal(da.jg.CZ(), Hata(() => KesimPlakaGruplari.Dogrula(new KesimDuzenlemeBelgesi { Plakalar = [Grup(1, 0), farkli] })));
    }

    /// <summary>
    /// Each stage plans one sheet of group 1 with a single part whose id starts with onek. All
    /// stages name sheet 1 as the representative and share the key kaba.
    /// </summary>
    static KesimOtomatikEvre Evre(int no, string onek, string imza = "kaba") => new()
    {
        EsEvreAnahtari = "kaba", TemsilciPlakaNo = 1,
        Plan = new KesimPlakasi { No = no, GrupNo = 1, GrupPlakalari = [1, 2], ReferansX = 500 * (no - 1), Parcalar = [Parca(onek + "a", "A", 500 * (no - 1), 0, 0, imza: imza)] }
    };

    [Fact]
    public void Rough_and_finish_stages_are_checked_as_one_group()
    {
        // Stages for sheets 1 and 2 with distinct part ids and equal signatures pass.
        var belge = new KesimDuzenlemeBelgesi
        {
            Plakalar = [new KesimPlakasi { No = 1 }, new KesimPlakasi { No = 2 }],
            KabaBitisEvreleri = [Evre(1, "k1"), Evre(2, "k2")]
        };
        KesimOtomatikEvreler.Dogrula(belge);

        string Hata(params KesimOtomatikEvre[] evreler) => Assert.Throws<InvalidOperationException>(() =>
            KesimOtomatikEvreler.Dogrula(new KesimDuzenlemeBelgesi { Plakalar = belge.Plakalar, KabaBitisEvreleri = [.. evreler] })).Message;
        // Each case builds a document holding only the given stages. A reused part id, a sheet
        // missing from Plakalar, a fixed: signature, a set lacking sheet 1, and differing
        // signatures each give their own message.
        Assert.Equal(da.jg.Cu(), Hata(Evre(1, "k1"), Evre(2, "k1")));
        Assert.Equal(da.jg.CU(), Hata(Evre(3, "k3")));
        Assert.Equal(da.jg.CV(), Hata(Evre(1, "k1", da.jg.DF() + "servo")));
        Assert.Equal(da.jg.Cv(), Hata(Evre(2, "k2")));
        Assert.Equal(da.jg.CW(), Hata(Evre(1, "k1"), Evre(2, "k2", "ince")));
    }
}
