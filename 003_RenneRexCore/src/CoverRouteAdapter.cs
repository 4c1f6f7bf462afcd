/*
 * Builds a cutting-plan model from a SessionDocument and reads edited plan results back into a
 * path order and start selection. Build creates one plate per distinct sheet, one part per
 * placement on that sheet and one record per path. It then asks KesimTakimRotalari.Olustur for
 * tool routes and seeds each route with the session's order and starts. ReadPlan rebuilds the same
 * routes from a model and recomputes each route's order. It writes that order back into the
 * session order and maps each plan start to a start option by position. Both methods key
 * dictionaries by path Id, so duplicate path ids throw.
 */
using RenneRex.Core.CoverEngine;
using da;

namespace RenneRex.Core;

/// <summary>Oturum belgesini kesim planı modeline dönüştürür ve plandaki yol sırası ile başlangıç seçimlerini geri okur.</summary>
public static class CoverRouteAdapter
{
    /// <summary>
    /// These two overloads convert between the session and plan point types, copying X and Y only.
    /// </summary>
    private static KesimNoktasi Point(PointMm p) => new(p.X, p.Y);
    private static PointMm Point(KesimNoktasi p) => new(p.X, p.Y);

    public static KesimDuzenlemeBelgesi Build(SessionDocument document)
    {
        var model = new KesimDuzenlemeBelgesi { TumTakimVerileriHazir = true, TumYolSirasi = document.Paths.Select(p => p.Id).ToList() };
        var geometries = document.Geometry.ToDictionary(g => g.PathId);
        // Each path maps to a string from jg followed by its group's zero-based index. Paths in no
        // group fall back to jg.g() when records are built.
        var packets = MachiningPackets.Groups(document.Paths).SelectMany((group, i) => group.Select(p => (p.Id, jg.cS() + i.ToString()))).ToDictionary(x => x.Item1, x => x.Item2);
        var ordinal = document.Paths.Select((p, i) => (p.Id, i)).ToDictionary(x => x.Item1, x => x.Item2);
        // Sheets are visited in order of first appearance among the paths, so plate numbers follow
        // path order.
        foreach (var sheetId in document.Paths.Select(p => p.SheetId).Distinct().ToArray())
        {
            var sheet = document.Sheets.FirstOrDefault(s => s.Id == sheetId);
            // A sheet id with no matching SheetRecord gets origin (0, 0). Plate numbers run 1, 2,
            // 3 and so on.
            var plaka = new KesimPlakasi { No = model.Plakalar.Count + 1, ReferansX = sheet?.OriginX ?? 0, ReferansY = sheet?.OriginY ?? 0 };
            foreach (var placement in document.Paths.Where(p => p.SheetId == sheetId).GroupBy(p => p.PlacementId))
            {
                var parca = new KesimParcasi { Id = placement.Key, Ad = placement.Key, YerlesimAnahtari = placement.Key, NestingKimligi = placement.Key, OtomatikSira = ordinal[placement.First().Id] };
                // This keeps the contour with the largest bounding-box area, for example 10×5=50
                // over 4×4=16. Empty contours score 0, and on a tie the earlier path wins.
                var contour = placement.Select(p => geometries.GetValueOrDefault(p.Id)?.Contour ?? Array.Empty<PointMm>()).OrderByDescending(c => c.Count > 0 ? (c.Max(p => p.X) - c.Min(p => p.X)) * (c.Max(p => p.Y) - c.Min(p => p.Y)) : 0).First();
                parca.Kontur = contour.Select(Point).ToList();
                foreach (var path in placement)
                {
                    // This throws unless exactly one start has the path's OriginalStartId.
                    var option = path.Starts.Single(s => s.Id == path.OriginalStartId);
                    // An explicit StartPreference wins; otherwise the capability picks one.
                    var preference = path.StartPreference.Length > 0 ? path.StartPreference : path.StartCapability switch { StartCapability.ClosedCandidates => jg.E(), StartCapability.OpenEnds => jg.e(), _ => jg.F() };
                    // For operation 0 the tool key adds the block id. An order-editable path
                    // shares the bare tool identity, and any other path gets a key of its own. A
                    // start with no Position uses its Entry point.
                    parca.Yollar.Add(new KesimYoluKaydi
                    {
                        Id = path.Id,
                        IlkSira = ordinal[path.Id],
                        SablonSira = ordinal[path.Id],
                        Operasyon = path.OperationNumber,
                        KesimGrubu = 1,
                        Takim = path.ToolIdentity,
                        TakimAnahtari = path.OperationNumber == 0 ? path.ToolIdentity + jg.G() + path.BlockId : path.OrderEditable ? path.ToolIdentity : path.ToolIdentity + jg.f() + path.Id,
                        IslemeImzasi = path.MachiningFingerprint,
                        YalnizSira = path.OrderOnly,
                        IslemPaketi = packets.GetValueOrDefault(path.Id) ?? jg.g(),
                        BaslangicTercihi = preference,
                        Baslangic = Point(option.Position ?? option.Entry),
                        Giris = Point(option.Entry),
                        Cikis = Point(option.Exit),
                        Adaylar = path.Starts.Select(s => Point(s.Position ?? s.Entry)).ToList(),
                        Kontur = (geometries.GetValueOrDefault(path.Id)?.Contour ?? Array.Empty<PointMm>()).Select(Point).ToList(),
                        EsYolAnahtari = path.Id
                    });
                }
                plaka.Parcalar.Add(parca);
            }
            model.Plakalar.Add(plaka);
        }
        foreach (var tool in KesimTakimRotalari.Olustur(model, false, true))
        {
            var toolIds = tool.Plan.Parcalar.SelectMany(p => p.Yollar).Select(y => y.Id).ToHashSet();
            var order = document.Selection.Order.Where(toolIds.Contains).ToList();
            // Each path's start is its selected start, or its original start if none is selected.
            // ToDictionary throws if the selection order repeats an id.
            var selectedStarts = order.ToDictionary(k => k, k => { var path = document.Paths[ordinal[k]]; var option = path.Starts.Single(s => s.Id == document.Selection.Starts.GetValueOrDefault(k, path.OriginalStartId)); return Point(option.Position ?? option.Entry); });
            model.TakimRotalari.Add(new KesimTakimRotasi { BlokAnahtari = tool.BlokAnahtari, PlakaNo = tool.Plan.No, YolSirasi = order, Baslangiclar = selectedStarts });
        }
        return model;
    }

    public static PlanSelection ReadPlan(SessionDocument document, KesimDuzenlemeBelgesi model)
    {
        var order = document.Selection.Order.ToArray();
        var starts = new Dictionary<string, string>(document.Selection.Starts);
        var paths = document.Paths.ToDictionary(p => p.Id);
        foreach (var tool in KesimTakimRotalari.Olustur(model, false, true))
        {
            var ordered = KesimHesaplama.YolSirasi(tool.Plan, 1);
            var ids = ordered.Select(y => y.Id).ToHashSet();
            // These are the selection-order positions held by this tool's paths. The new order
            // fills them: [a,b,c,d] with tool paths b,d computed as [d,b] becomes [a,d,c,b].
            var slots = order.Select((id, i) => (id, i)).Where(x => ids.Contains(x.id)).Select(x => x.i).ToArray();
            for (var i = 0; i < slots.Length; i++) order[slots[i]] = ordered[i].Id;
            foreach (var y in ordered)
            {
                // An optimisation start overrides the path's stored Baslangic.
                var location = Point(tool.Plan.OptimizasyonBaslangiclari.GetValueOrDefault(y.Id) ?? y.Baslangic);
                // A start matches within 0.001 mm; if none matches, this throws PlanException.
                var match = paths[y.Id].Starts.FirstOrDefault(s => PlanMetrics.Distance(s.Position ?? s.Entry, location) < .001) ?? throw new PlanException(jg.H());
                starts[y.Id] = match.Id;
            }
        }
        return new PlanSelection(order, starts);
    }
}
