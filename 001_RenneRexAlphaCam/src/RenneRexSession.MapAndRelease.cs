/*
 * Turns an exported JSON payload into a SessionDocument: each entry of "Yollar" becomes one
 * ToolPathRecord plus one PathGeometry, read in export order. Consecutive editable paths with the
 * same sheet and tool identity share a block id, and fixed-position paths are chained to the
 * previous path with the same operation and placement. Alternative start options are built only
 * when the lead settings leave the start point free. The rest of the class releases the COM
 * drawing and application objects, both on idle release and on Dispose, which queues that release
 * on the session dispatcher and then shuts the dispatcher down.
 */
using RenneRex.Core;
using RenneRex.Core.CoverEngine;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Threading;
namespace RenneRex.AlphaCam;
public sealed partial class RenneRexSession : IAlphaCamSession, IDisposable
{
    static SessionDocument Map(JsonElement data, SourceSnapshot source)
    {
        var sheets = JsonSerializer.Deserialize<SheetRecord[]>(data.GetProperty("Sheets"), DocumentStore.Json) ?? [];
        var paths = new List<ToolPathRecord>();
        var geometry = new List<PathGeometry>();
        var block = 0;
        var lastBlockKey = "";
        // Maps an operation|placement key to the id of the last fixed-position path seen with it,
        // so each such path can point back to its predecessor.
        var previousInPacket = new Dictionary<string, string>();
        foreach (var item in data.GetProperty("Yollar").EnumerateArray())
        {
            var exportIndex = item.GetProperty("Indeks").GetInt32();
            var id = "path-" + exportIndex;
            var attributes = item.GetProperty("Oznitelikler");
            var sheet = attributes.GetProperty("SheetId").GetString() ?? "";
            var placementId = attributes.GetProperty("PlacementId").GetString() ?? "";
            // A path on a sheet that is missing from "Sheets", or with an empty placement id,
            // aborts the whole mapping.
            if (!sheets.Any(s => s.Id == sheet) || placementId.Length == 0)
                throw new PlanException("AmbiguousMetadata");
            var toolIdentity = string.Join("|", new object?[]
            {
                item.GetProperty("Takim").GetString(),
                item.GetProperty("TakimNo").GetInt32(),
                item.GetProperty("OfsetNo").GetInt32()
            });
            var operationOrderEditable = item.GetProperty("OrderEditable").GetBoolean();
            var startEditable = item.GetProperty("StartEditable").GetBoolean();
            var blockKey = sheet + "|" + toolIdentity;
            var fixedPos = item.GetProperty("SabitSiraDestekli").GetBoolean();
            // A new block starts when the sheet or tool changes or when order is not editable;
            // clearing lastBlockKey below also forces the next path into a new block. Example:
            // same sheet and tool, editable A, editable B, non-editable C, editable D give
            // block-1, block-1, block-2, block-3.
            if (blockKey != lastBlockKey || !operationOrderEditable) block++;
            var blockId = "block-" + block;
            lastBlockKey = operationOrderEditable ? blockKey : "";
            var summary = item.GetProperty("Ozet");
            var entry = Point(summary.GetProperty("Giris"));
            var exit = Point(summary.GetProperty("Cikis"));
            var start = Point(summary.GetProperty("Baslangic"));
            var contour = summary.GetProperty("Kontur").EnumerateArray().Select(Point).ToArray();
            var options = new List<StartOption> { new("original", entry, exit, start) };
            var capability = StartCapability.Fixed;
            var closed = item.GetProperty("Kapali").GetBoolean();
            var tercih = "NO_CHANGE";
            var edges = JsonSerializer.Deserialize<List<KesimKenari>>(summary.GetProperty("Kenarlar"), DocumentStore.Json)
                ?? new List<KesimKenari>();
            var lead = item.GetProperty("Mill").GetProperty("Lead");
            var leadYonetimModu = lead.ValueKind == JsonValueKind.Object
                && lead.GetProperty("AllowManual").GetBoolean();
            var girisCikisSabit = summary.GetProperty("GirisCikisVar").GetBoolean()
                && lead.ValueKind != JsonValueKind.Object;
            // Start alternatives are offered only when leads are neither manually managed (a Lead
            // object with AllowManual) nor fixed (GirisCikisVar with no Lead object).
            var kesimNoktasiEmniyetli = !leadYonetimModu && !girisCikisSabit;
            if (startEditable && kesimNoktasiEmniyetli)
            {
                if (closed)
                {
                    // The preference comes from EbatTercihi, then KabaTercihi, then the first of
                    // CORNER or EDGE whose candidates include the current start within 0.001, else
                    // NO_CHANGE.
                    tercih = item.TryGetProperty("EbatTercihi", out var ebatTercihi) ? ebatTercihi.GetString() ?? "" : "";
                    if (tercih.Length == 0)
                        tercih = item.TryGetProperty("KabaTercihi", out var kabaTercihi) ? kabaTercihi.GetString() ?? "" : "";
                    if (tercih.Length == 0)
                    {
                        tercih = new[] { "CORNER", "EDGE" }
                            .FirstOrDefault(t => KesimHesaplama.AdaylariBul(edges, t).Any(n =>
                                PlanMetrics.Distance(start, new PointMm(n.X, n.Y)) < 0.001)) ?? "NO_CHANGE";
                    }
                    var adaylar = KesimHesaplama.AdaylariBul(edges, tercih);
                    // With no candidates for the chosen preference, capability stays Fixed and the
                    // preference falls back to NO_CHANGE.
                    if (adaylar.Count > 0)
                    {
                        capability = StartCapability.ClosedCandidates;
                        var yolOrigin = new KesimYoluKaydi
                        {
                            Baslangic = new KesimNoktasi(start.X, start.Y),
                            Giris = new KesimNoktasi(entry.X, entry.Y),
                            Cikis = new KesimNoktasi(exit.X, exit.Y),
                            BaslangicTercihi = tercih,
                            Kontur = contour.Select(p => new KesimNoktasi(p.X, p.Y)).ToList()
                        };
                        var idx = 0;
                        foreach (var aday in adaylar)
                        {
                            // The candidate matching the current start is skipped because the
                            // "original" option already covers it, so candidate numbering counts
                            // only the real alternatives.
                            if (PlanMetrics.Distance(start, new PointMm(aday.X, aday.Y)) < 0.001) continue;
                            var entryAday = KesimHesaplama.HareketNoktasi(yolOrigin, aday, false);
                            var exitAday = KesimHesaplama.HareketNoktasi(yolOrigin, aday, true);
                            options.Add(new StartOption("candidate-" + idx++, new PointMm(entryAday.X, entryAday.Y),
                                new PointMm(exitAday.X, exitAday.Y), new PointMm(aday.X, aday.Y)));
                        }
                    }
                    else tercih = "NO_CHANGE";
                }
                else if (item.GetProperty("AcikUcDegistirilebilir").GetBoolean())
                {
                    capability = StartCapability.OpenEnds;
                    tercih = "OPEN_END";
                    // Reversing an open path swaps entry and exit and starts cutting at the old
                    // exit.
                    options.Add(new StartOption("reverse", exit, entry, exit));
                }
            }
            var time = item.GetProperty("Sure").GetProperty("AlphaCamSaniye");
            // A missing or non-numeric time leaves nativeSeconds null rather than zero.
            double? nativeSeconds = time.ValueKind == JsonValueKind.Number ? time.GetDouble() : null;
            var operation = item.GetProperty("Operasyon").GetInt32();
            var fixedKey = fixedPos ? operation + "|" + placementId : "";
            // The lookup happens before the dictionary is updated, so a path never lists itself.
            // Example: fixed paths 3 and 7 with operation 2 on placement P give path-7 the
            // predecessor ["path-3"].
            var fixedPrev = fixedPos && previousInPacket.TryGetValue(fixedKey, out var prior)
                ? new[] { prior } : Array.Empty<string>();
            if (fixedPos) previousInPacket[fixedKey] = id;
            // A non-blank EbatTercihi marks the path as sizing, and its source label takes
            // precedence over the PelmenexEbat flag.
            var isSizing = item.TryGetProperty("EbatTercihi", out var ebatManuel) && !string.IsNullOrWhiteSpace(ebatManuel.GetString());
            var ebatKaynak = isSizing
                ? "SymeVo"
                : item.TryGetProperty("PelmenexEbat", out var pelmenex) && pelmenex.GetBoolean()
                    ? "Pelmenex" : "";
            var sizing = item.TryGetProperty("EbatBilgisi", out var ebatBilgisi)
                ? JsonSerializer.Deserialize<SizingEvidence>(ebatBilgisi, DocumentStore.Json) : null;
            paths.Add(new ToolPathRecord(id, sheet, placementId, toolIdentity, blockId,
                Hash(item.GetProperty("Mill").GetRawText()), capability, "original", options,
                fixedPrev, nativeSeconds, operation, fixedPos, fixedKey, tercih,
                operationOrderEditable, isSizing,
                sizing, ebatKaynak));
            var runs = item.TryGetProperty("KesimCizgileri", out var runsText)
                ? runsText.EnumerateArray().Select(run => (IReadOnlyList<PointMm>)run.EnumerateArray().Select(Point).ToArray()).ToArray() : null;
            geometry.Add(new(id, attributes.GetProperty("Name").GetString() ?? placementId, contour, runs));
        }
        // The initial selection holds every path id in export order with an empty map, and the
        // same instance is passed to the validator and into both selection slots of the document.
        var selection = new PlanSelection(paths.Select(p => p.Id).ToArray(), new Dictionary<string, string>());
        PlanValidator.Validate(paths, selection);
        var placementOutlines = data.TryGetProperty("PlacementOutlines", out var outlines) ? JsonSerializer.Deserialize<PlacementOutline[]>(outlines, DocumentStore.Json) : null;
        return new SessionDocument(1, source, sheets, paths, geometry, selection, selection, DateTime.UtcNow, false, null, "", null, false, "", "", "", "", "", null,
            placementOutlines);
    }
    void ReleaseDrawing()
    {
        if (drawing is not null)
        {
            // Only runtime callable wrappers are released through Marshal, and the field is
            // cleared so a second call does nothing.
            if (Marshal.IsComObject(drawing)) Marshal.ReleaseComObject(drawing);
            drawing = null;
        }
    }
    void ReleaseConnection()
    {
        try
        {
            if (app is not null && bridgeAvailable)
            {
                // COM and cast failures from the closing macro are swallowed so that the release
                // below still runs.
                try { app.Run(Module + "Bitir"); }
                catch (Exception error) when (error is COMException or InvalidCastException) { }
            }
        }
        finally
        {
            // The finally block releases the drawing before the application and resets
            // bridgeAvailable, even if Run throws another kind of exception.
            ReleaseDrawing();
            if (app is not null)
            {
                if (Marshal.IsComObject(app)) Marshal.ReleaseComObject(app);
                app = null;
            }
            bridgeAvailable = false;
        }
    }
    /// <summary>
    /// The release goes through Invoke with no cancellation, and the result is true whenever the
    /// delegate completes.
    /// </summary>
    public Task<bool> ReleaseIdleAsync() => Invoke(() => { ReleaseConnection(); return true; }, CancellationToken.None);
    public void Dispose()
    {
        // The disposed flag makes repeated calls return immediately.
        if (disposed) return;
        disposed = true;
        // The release is queued on the session dispatcher. Inside the delegate, CurrentDispatcher
        // is that same dispatcher, so shutdown is requested at Background priority after the
        // release has run.
        ready.Task.GetAwaiter().GetResult().BeginInvoke(() =>
        {
            try { ReleaseConnection(); }
            finally { Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Background); }
        });
        // A call made on the dispatcher thread itself skips the join, which would otherwise only
        // wait on itself, and other callers wait at most three seconds.
        if (!Thread.CurrentThread.Equals(thread)) thread.Join(TimeSpan.FromSeconds(3));
    }
}
