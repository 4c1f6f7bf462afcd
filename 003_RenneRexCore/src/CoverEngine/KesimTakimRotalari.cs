/*
 * Splits every cutting path of a cutting-edit document into blocks that one tool cuts back to back
 * on one plate, and hashes each block's path ids into a key. Olustur builds a fresh plan per
 * block. It then applies the saved tool route with that key or, failing that, derives order and
 * start points from the source plans' manual or optimization order. Kaydet turns blocks that have
 * an optimization order into saved routes and rewrites the order and starts of the plates they
 * touch. EbatlamaSeciminiGuncelle pushes a plate's current order, or its IlkSira order when
 * resetting, back into those routes. Olustur throws when a saved route matches no block, so the
 * route list and the block split must stay in step.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenneRex.Core.DxfDuzenleyici;
namespace RenneRex.Core.CoverEngine;
/// <summary>
/// Plakalardaki kesim yollarını aynı takımla ardışık işlenen bloklara ayırır.
/// Her blok için kaydedilmiş takım rotasını (yol sırası ve başlangıç noktaları)
/// uygular, doğrular ve kaydeder.
/// </summary>
public static class KesimTakimRotalari
{
    /// <summary>
    /// Plates come first, then the plans of KabaBitisEvreleri; path lookup and block building below
    /// draw on both.
    /// </summary>
    public static IEnumerable<KesimPlakasi> KaynakPlanlar(KesimDuzenlemeBelgesi b)
        => b.Plakalar.Concat(b.KabaBitisEvreleri.Select(e => e.Plan));

    /// <summary>
    /// Kaynak planlardaki tüm kesim yollarını kimliklerine göre döndürür.
    /// </summary>
    public static Dictionary<string, KesimYoluKaydi> Kayitlar(KesimDuzenlemeBelgesi b)
        => KaynakPlanlar(b).SelectMany(p => p.Parcalar).SelectMany(p => p.Yollar)
            .ToDictionary(y => y.Id);

    /// <summary>
    /// Hex SHA-256 of the value's JSON form, so equal content gives an equal key; element order
    /// counts, so callers sort ids first when order must not matter.
    /// </summary>
    private static string Imza(object value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));

    /// <summary>
    /// Tool identity used for block splitting and design keys: TakimAnahtari when set, else Takim.
    /// </summary>
    private static string Takim(KesimYoluKaydi y) => string.IsNullOrEmpty(y.TakimAnahtari) ? y.Takim : y.TakimAnahtari;
    /// <summary>
    /// Block copy: SablonSira takes IlkSira, every path lands in KesimGrubu 1 (the group Kaydet
    /// reads), and a path with a BaslangicKorumaNedeni gets the Dokunma start preference.
    /// </summary>
    private static KesimYoluKaydi Kopya(KesimYoluKaydi y) => new()
    {
        Id = y.Id,
        Operasyon = y.Operasyon,
        AltOperasyon = y.AltOperasyon,
        IlkSira = y.IlkSira,
        SablonSira = y.IlkSira,
        KonturSablondanAlindi = y.KonturSablondanAlindi,
        EsYolAnahtari = y.EsYolAnahtari,
        KesimGrubu = 1,
        Takim = y.Takim,
        TakimAnahtari = y.TakimAnahtari,
        YalnizSira = y.YalnizSira,
        IslemPaketi = y.IslemPaketi,
        BaslangicTercihi = string.IsNullOrEmpty(y.BaslangicKorumaNedeni) ? y.BaslangicTercihi : BaslangicTercihleri.Dokunma(),
        BaslangicKorumaNedeni = y.BaslangicKorumaNedeni,
        IslemeImzasi = y.IslemeImzasi,
        Adaylar = y.Adaylar,
        Baslangic = y.Baslangic,
        Giris = y.Giris,
        Cikis = y.Cikis,
        Kontur = y.Kontur,
        SureVerisi = y.SureVerisi
    };

    /// <summary>
    /// With temel, neither saved nor derived routes are applied and each block stays in IlkSira
    /// order; with desenHesapla false, the first path id stands in for each design key and the
    /// block key for the pattern key, skipping that hashing.
    /// </summary>
    public static List<KesimTakimArama> Olustur(
        KesimDuzenlemeBelgesi b,
        bool temel = false,
        bool desenHesapla = true)
    {
        // Every path of every source plan, tagged with its plate number and owning part, in global
        // IlkSira order.
        var ordered = KaynakPlanlar(b)
            .SelectMany(p => p.Parcalar.SelectMany(c => c.Yollar.Select(y => (p.No, Part: c, Path: y))))
            .OrderBy(x => x.Path.IlkSira)
            .ToList();
        // Ids must be unique, and each IlkSira must be a valid index into TumYolSirasi that holds
        // that same id, making IlkSira a one-to-one position in the global order.
        if (ordered.Select(x => x.Path.Id).Distinct().Count() != ordered.Count ||
            ordered.Any(x => x.Path.IlkSira < 0 || x.Path.IlkSira >= b.TumYolSirasi.Count ||
                             b.TumYolSirasi[x.Path.IlkSira] != x.Path.Id))
            throw new InvalidOperationException(
                "Kesim yolu global sırası ebatlamanın üretip tüketmeden sakladığı kayıt dağılımıyla bire bir eşleşmiyor.");

        var routes = b.TakimRotalari.ToDictionary(r => r.BlokAnahtari);
        var used = new HashSet<string>();
        var result = new List<KesimTakimArama>();

        int first = 0;
        while (first < ordered.Count)
        {
            // Grow the block while the next path stays on the same plate, uses the same tool and
            // directly follows the previous IlkSira; e.g. IlkSira 4, 5, 7 on one plate and tool
            // give blocks [4,5] and [7].
            int next = first + 1;
            while (next < ordered.Count &&
                   ordered[next].No == ordered[first].No &&
                   Takim(ordered[next].Path) == Takim(ordered[first].Path) &&
                   ordered[next].Path.IlkSira == ordered[next - 1].Path.IlkSira + 1)
                next++;

            var span = ordered.GetRange(first, next - first);
            first = next;
            var sheet = b.Plakalar.Single(p => p.No == span[0].No);
            // Ids are sorted ordinally before hashing, so the key depends only on which paths form
            // the block, not on their order.
            var key = Imza(span.Select(x => x.Path.Id).OrderBy(id => id, StringComparer.Ordinal));

            // The block plan copies the plate's number and reference point, which the design and
            // pattern keys subtract from coordinates.
            var plan = new KesimPlakasi
            {
                No = sheet.No,
                ReferansX = sheet.ReferansX,
                ReferansY = sheet.ReferansY
            };
            // Counts how often each design key has appeared in this block, so repeated designs get
            // suffixes #0, #1 and so on.
            var designKeys = new Dictionary<string, int>();
            // Paths sharing an IslemPaketi become one part; a path without one becomes a part of
            // its own, keyed by its id.
            foreach (var packet in span.GroupBy(x => string.IsNullOrEmpty(x.Path.IslemPaketi)
                         ? "servo:" + x.Path.Id : "paket:" + x.Path.IslemPaketi))
            {
                var paths = packet.Select(x => Kopya(x.Path)).OrderBy(y => y.IlkSira).ToList();
                // A YalnizSira path without a packet, or with any start preference other than
                // Dokunma, stops the build.
                if (paths.Any(y => y.YalnizSira && (string.IsNullOrEmpty(y.IslemPaketi) ||
                    y.BaslangicTercihi != BaslangicTercihleri.Dokunma())))
                    throw new InvalidOperationException(
                        "Yol sırası kesin servo delik çiftini bölemiyor.");

                // Hashes tool, signature, preference, flag, contour, entry and exit, with
                // coordinates taken relative to the plate reference and rounded to 4 decimals, so
                // the same geometry at the same offset from the reference hashes alike.
                var design = !desenHesapla ? paths[0].Id : Imza(paths.Select(y => new
                {
                    Takim = Takim(y),
                    Imza = y.IslemeImzasi,
                    BaslangicTercihi = y.BaslangicTercihi,
                    Sira = y.YalnizSira,
                    Kontur = y.Kontur.Select(n =>
                        new { x = Math.Round(n.X - sheet.ReferansX, 4), y = Math.Round(n.Y - sheet.ReferansY, 4) }),
                    Giris = new { x = Math.Round(y.Giris.X - sheet.ReferansX, 4),
                                  y = Math.Round(y.Giris.Y - sheet.ReferansY, 4) },
                    Cikis = new { x = Math.Round(y.Cikis.X - sheet.ReferansX, 4),
                                  y = Math.Round(y.Cikis.Y - sheet.ReferansY, 4) }
                }));
                // GetValueOrDefault gives 0 for a new design, so the first occurrence gets 0, the
                // second 1, and so on.
                int physical = designKeys.GetValueOrDefault(design);
                designKeys[design] = physical + 1;
                // EsYolAnahtari becomes the path's position inside its packet: "0", "1", and so
                // on.
                for (int i = 0; i < paths.Count; i++)
                    paths[i].EsYolAnahtari = i.ToString(CultureInfo.InvariantCulture);
                // The part takes its id from its lowest-IlkSira path, and its name and contour
                // from the first source part in the packet.
                plan.Parcalar.Add(new KesimParcasi
                {
                    Id = paths[0].Id,
                    Ad = packet.First().Part.Ad,
                    YerlesimAnahtari = design + "#" + physical,
                    OtomatikSira = paths[0].IlkSira,
                    Kontur = packet.First().Part.Kontur,
                    Yollar = paths
                });
            }

            // A saved route found by block key replaces order and starts; marking it used feeds
            // the check after the loop.
            if (!temel && routes.TryGetValue(key, out var route))
            {
                used.Add(key);
                if (route.PlakaNo != plan.No)
                    throw new InvalidOperationException("Takım rotası kaydı farklı plakaya ait.");
                SirayiAta(plan, route.YolSirasi);
                plan.OptimizasyonBaslangiclari =
                    route.Baslangiclar.ToDictionary(x => x.Key, x => x.Value);
                KesimHesaplama.IlkBaslangiciDogrula(plan);
            }
            else if (!temel)
            {
                // Without a saved route, start from IlkSira order and each path's own start, then
                // overlay the order of source plans that have a manual or optimization order.
                var order = plan.Parcalar.SelectMany(p => p.Yollar)
                    .OrderBy(y => y.IlkSira).Select(y => y.Id).ToList();
                var optimizedStarts = plan.Parcalar.SelectMany(p => p.Yollar)
                    .ToDictionary(y => y.Id, y => y.Baslangic);
                bool changed = false;
                foreach (var sourcePlan in KaynakPlanlar(b).Where(p => p.No == plan.No &&
                         (p.ManuelSira.Count > 0 || p.OptimizasyonSirasi.Count > 0)))
                {
                    foreach (int group in sourcePlan.Parcalar.SelectMany(p => p.Yollar)
                        .Select(y => y.KesimGrubu).Distinct())
                    {
                        // The source plan's route for one cutting group, cut down to the paths of
                        // this block.
                        var baseRoute = KesimHesaplama.YolSirasi(sourcePlan, group)
                            .Where(y => order.Contains(y.Id)).ToList();
                        if (baseRoute.Count == 0) continue;
                        var subset = baseRoute.Select(y => y.Id).ToHashSet();
                        // Block paths of that route are written into the slots they already hold
                        // in order; e.g. order [a,b,c] and route [c,a] fill slots 0 and 2, giving
                        // [c,b,a].
                        var ordinals = order.Select((id, i) => (id, i)).Where(x => subset.Contains(x.id))
                            .Select(x => x.i).ToList();
                        for (int i = 0; i < ordinals.Count; i++) order[ordinals[i]] = baseRoute[i].Id;
                        KesimNoktasi? last = null;
                        foreach (var y in baseRoute)
                        {
                            var start = y.Baslangic;
                            // Only a path whose start may move (not Dokunma, not Kapali, no
                            // protection reason) gets a new start: the source's optimized start if
                            // stored, else a computed one.
                            if (y.BaslangicTercihi != BaslangicTercihleri.Dokunma() &&
                                y.BaslangicTercihi != DxfDiliYerel.Kapali &&
                                string.IsNullOrEmpty(y.BaslangicKorumaNedeni))
                            {
                                var optimized = sourcePlan.OptimizasyonBaslangiclari.GetValueOrDefault(y.Id);
                                if (optimized is null)
                                {
                                    // The first path of the route gets IlkBaslangiciBul, or its
                                    // own start if that gives null; later paths take the candidate
                                    // nearest the previous path's exit.
                                    optimized = last is null
                                        ? KesimHesaplama.IlkBaslangiciBul(sourcePlan, y) ?? y.Baslangic
                                        : KesimHesaplama.EnYakin(y.Adaylar, last);
                                }
                                start = optimized;
                            }
                            optimizedStarts[y.Id] = start;
                            // The motion point after this path, from its chosen start, is what the
                            // next path's nearest candidate is measured from.
                            last = KesimHesaplama.HareketNoktasi(y, start, true);
                        }
                        changed = true;
                    }
                }
                // Order and starts are applied only when at least one source group produced a
                // route; otherwise the plan stays as built.
                if (changed)
                {
                    SirayiAta(plan, order);
                    plan.OptimizasyonBaslangiclari = optimizedStarts;
                    KesimHesaplama.IlkBaslangiciDogrula(plan);
                }
            }

            // The pattern key hashes each part's placement key and its path starts relative to the
            // plate reference, in SiraliParcalar order.
            result.Add(new KesimTakimArama
            {
                BlokAnahtari = key,
                Plan = plan,
                DesenAnahtari = !desenHesapla ? key : Imza(plan.SiraliParcalar().Select(p => new
                {
                    Anahtar = p.YerlesimAnahtari,
                    Yollar = p.Yollar.Select(y =>
                    {
                        var start = plan.OptimizasyonBaslangiclari.GetValueOrDefault(y.Id) ?? y.Baslangic;
                        return new { x = Math.Round(start.X - sheet.ReferansX, 4),
                                     y = Math.Round(start.Y - sheet.ReferansY, 4) };
                    })
                }))
            });
        }

        // Every saved route must have matched a block; a leftover route stops the build.
        if (!temel && used.Count != routes.Count)
            throw new InvalidOperationException("Takım rotası listesinde bu plakaya ait olmayan kayıt var.");
        return result;
    }

    /// <summary>
    /// Turns a path id order into a part order on OptimizasyonSirasi; path order within a part is
    /// not stored, so it must already equal the part's IlkSira order.
    /// </summary>
    private static void SirayiAta(KesimPlakasi p, List<string> ids)
    {
        var planned = p.Parcalar.SelectMany(c => c.Yollar).Select(y => y.Id).ToHashSet();
        // ids must be exactly the plan's path ids: none missing, none extra, no duplicates.
        if (ids.Count != planned.Count || ids.Distinct().Count() != ids.Count ||
            !planned.SetEquals(ids))
            throw new InvalidOperationException("Takım rotası plakadaki kaydı kaybediyor veya dışarıdan uyduruyor.");

        var owners = p.Parcalar.SelectMany(c => c.Yollar.Select(y => (y.Id, c)))
            .ToDictionary(x => x.Id, x => x.c);
        // Parts are ordered by their first path in ids; Distinct keeps first occurrences in their
        // original order.
        var parts = ids.Select((id) => owners[id]).Distinct().ToList();
        foreach (var part in parts)
        {
            var pathOrder = ids.Where(id => ReferenceEquals(owners[id], part)).ToList();
            // E.g. a part with p1 (IlkSira 3) and p2 (IlkSira 4) fails if ids lists p2 before p1.
            if (!pathOrder.SequenceEqual(part.Yollar.OrderBy(y => y.IlkSira).Select(y => y.Id)))
                throw new InvalidOperationException("Takım rotası yüklü kontur kaydının selektör sırasını bozuyor.");
        }
        p.OptimizasyonSirasi = parts.Select(c => c.Id).ToList();
    }

    /// <summary>
    /// Tüm takım verileri hazırsa takım rotaları uygulanmış planları, değilse
    /// kaynak planları döndürür.
    /// </summary>
    public static IEnumerable<KesimPlakasi> EtkinPlanlar(
        KesimDuzenlemeBelgesi b,
        bool temel = false)
        => b.TumTakimVerileriHazir
            ? Olustur(b, temel, false).Select(x => x.Plan)
            : KaynakPlanlar(b);

    /// <summary>
    /// Optimizasyon sırası olan blokları takım rotası olarak belgeye yazar ve
    /// etkilenen plakaların sırasını ve başlangıç noktalarını bu rotalara göre
    /// yeniden kurar.
    /// </summary>
    public static void Kaydet(KesimDuzenlemeBelgesi b, IEnumerable<KesimTakimArama> blocks)
    {
        // Blocks with no OptimizasyonSirasi are dropped; YolSirasi reads group 1, the group Kopya
        // gives every block path.
        b.TakimRotalari = blocks.Where(x => x.Plan.OptimizasyonSirasi.Count > 0)
            .Select(x => new KesimTakimRotasi
            {
                BlokAnahtari = x.BlokAnahtari,
                PlakaNo = x.Plan.No,
                YolSirasi = KesimHesaplama.YolSirasi(x.Plan, 1).Select(y => y.Id).ToList(),
                Baslangiclar = x.Plan.OptimizasyonBaslangiclari.ToDictionary(k => k.Key, k => k.Value)
            }).ToList();
        // Position of each path across all routes concatenated; ToDictionary throws if one id
        // appears in two routes.
        var order = b.TakimRotalari.SelectMany(r => r.YolSirasi).Select((id, i) => (id, i))
            .ToDictionary(x => x.id, x => x.i);
        var starts = b.TakimRotalari.SelectMany(r => r.Baslangiclar)
            .ToDictionary(x => x.Key, x => x.Value);
        // Only plates holding a routed path are rewritten, and their manual order and first start
        // point are cleared.
        foreach (KesimPlakasi p in b.Plakalar)
            if (p.Parcalar.SelectMany(c => c.Yollar).Any(y => order.ContainsKey(y.Id)))
            {
                p.ManuelSira.Clear();
                p.IlkBaslangicNoktasi = null;
                // Parts are sorted by the global position of their highest-IlkSira path; parts
                // with no routed path get int.MaxValue and, as OrderBy is stable, go last in their
                // existing order.
                p.OptimizasyonSirasi = p.Parcalar.Where(c => c.Yollar.Count > 0)
                    .OrderBy(c => order.GetValueOrDefault(c.Yollar.OrderBy(y => y.IlkSira).Last().Id,
                        int.MaxValue))
                    .Select(c => c.Id).ToList();
                // Each path's start comes from the routes, else its own Baslangic.
                p.OptimizasyonBaslangiclari = p.Parcalar.SelectMany(c => c.Yollar)
                    .ToDictionary(y => y.Id, y => starts.GetValueOrDefault(y.Id) ?? y.Baslangic);
            }
    }

    /// <summary>
    /// Plakanın (ve grup plakalarının) güncel ebatlama seçimini kayıtlı takım
    /// rotalarına yansıtır; <paramref name="sifirla"/> verilirse ilk sıraya ve
    /// kayıtlı başlangıç noktalarına döner.
    /// </summary>
    public static void EbatlamaSeciminiGuncelle(
        KesimDuzenlemeBelgesi b,
        KesimPlakasi p,
        bool sifirla = false)
    {
        // Nothing is updated until tool data are ready and routes exist.
        if (!b.TumTakimVerileriHazir || b.TakimRotalari.Count == 0) return;
        // For the plate and its group plates, each route saved for a sheet is refitted once for
        // every cutting group present on that sheet.
        foreach (KesimPlakasi sheet in b.Plakalar.Where(x => x.No == p.No || p.GrupPlakalari.Contains(x.No)))
            foreach (KesimTakimRotasi route in b.TakimRotalari.Where(r => r.PlakaNo == sheet.No))
                foreach (int group in sheet.Parcalar.SelectMany(c => c.Yollar).Select(y => y.KesimGrubu).Distinct())
                {
                    // With sifirla, the group's paths return to IlkSira order; otherwise the
                    // sheet's current route for the group is used, and both are cut down to the
                    // route's paths.
                    var groupPaths = (sifirla
                        ? sheet.Parcalar.SelectMany(c => c.Yollar).Where(y => y.KesimGrubu == group)
                            .OrderBy(y => y.IlkSira).ToList()
                        : KesimHesaplama.YolSirasi(sheet, group))
                        .Where(y => route.YolSirasi.Contains(y.Id)).ToList();
                    var subset = groupPaths.Select(y => y.Id).ToHashSet();
                    if (subset.Count == 0) continue;
                    // As in Olustur, the paths fill only the slots they already hold in
                    // route.YolSirasi, so paths of other groups keep their places.
                    var ordinals = route.YolSirasi.Select((id, i) => (id, i))
                        .Where(x => subset.Contains(x.id)).Select(x => x.i).ToList();
                    for (int i = 0; i < ordinals.Count; i++) route.YolSirasi[ordinals[i]] = groupPaths[i].Id;
                    KesimNoktasi? last = null;
                    foreach (var y in groupPaths)
                    {
                        var start = y.Baslangic;
                        // With sifirla, every path keeps its own Baslangic; otherwise a movable
                        // path takes the sheet's optimized start, else a first start or the
                        // candidate nearest the previous exit.
                        if (!sifirla && y.BaslangicTercihi != BaslangicTercihleri.Dokunma() &&
                            y.BaslangicTercihi != DxfDiliYerel.Kapali &&
                            string.IsNullOrEmpty(y.BaslangicKorumaNedeni))
                        {
                            start = sheet.OptimizasyonBaslangiclari.GetValueOrDefault(y.Id) ??
                                    (last is null ? KesimHesaplama.IlkBaslangiciBul(sheet, y) ?? y.Baslangic :
                                    KesimHesaplama.EnYakin(y.Adaylar, last));
                        }
                        // Starts are written into the saved route, overwriting any earlier entry
                        // for the path.
                        route.Baslangiclar[y.Id] = start;
                        last = KesimHesaplama.HareketNoktasi(y, start, true);
                    }
                }
    }
}
