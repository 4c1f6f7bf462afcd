/*
 * Reads CAM tool definitions through the application's COM object. It either opens each chosen
 * .art file or parses a JSON list returned by a macro run on a drawing, and it also reports the
 * active drawing's path and modified flag. All COM work runs inside Invoke with the caller's
 * token. The two tool readers await ConnectAsync first, while the drawing-state reader throws
 * CamDisconnected when app is null. Failures surface as PlanException codes, and COM objects
 * fetched here are released in finally blocks.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using RenneRex.Core;

namespace RenneRex.AlphaCam;

public sealed partial class RenneRexSession : IAlphaCamSession, IDisposable
{
    /// <inheritdoc />
    public async Task<IReadOnlyList<ToolRule>> ReadSelectedToolsAsync(
        IReadOnlyList<string> files, CancellationToken cancellation = default)
    {
        // Paths are made absolute and deduplicated case-insensitively, so "a.art" and "./A.ART"
        // from the same folder are read once.
        var selected = files.Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (selected.Length == 0) return Array.Empty<ToolRule>();
        // Every path is checked before connecting, so one missing or non-.art file rejects the
        // whole selection.
        if (selected.Any(f => !f.EndsWith(".art", StringComparison.OrdinalIgnoreCase)
            || !File.Exists(f)))
        {
            throw new PlanException("ToolFileFailed");
        }
        await ConnectAsync(cancellation);
        return await Invoke(() =>
        {
            var list = new List<ToolRule>();
            foreach (var f in selected)
            {
                // Cancellation is checked between files, and tool is reset each pass so the
                // finally releases only this file's object.
                cancellation.ThrowIfCancellationRequested(); dynamic tool = null;
                try
                {
                    tool = app.OpenTool(f);
                    if (tool == null) throw new PlanException("ToolFileFailed", Path.GetFileName(f));
                    string name = Convert.ToString(tool.Name) ?? "";
                    int number = Convert.ToInt32(tool.Number), offset = Convert.ToInt32(tool.OffsetNumber);
                    if (string.IsNullOrWhiteSpace(name) || number < 0 || offset < 0)
                        throw new PlanException("ToolFileFailed", Path.GetFileName(f));
                    // A name/number/offset triple already read from an earlier file is skipped.
                    // With files A(T1,1,1), B(T1,1,1) and C(T2,2,2), A gets index 0 and C gets
                    // index 1.
                    if (!list.Any(r => r.Name == name && r.Number == number && r.Offset == offset))
                        list.Add(new ToolRule(name, number, offset, list.Count, f));
                }
                catch (COMException e)
                {
                    // Only COM errors are wrapped here with the file name; PlanExceptions thrown
                    // above pass through unchanged.
                    throw new PlanException("ToolFileFailed", Path.GetFileName(f) + ": " + e.Message);
                }
                finally { if (tool != null && Marshal.IsComObject(tool)) Marshal.ReleaseComObject(tool); }
            }
            return list;
        }, cancellation);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ToolRule>> ReadToolsAsync(CancellationToken cancellation = default)
    {
        await ConnectAsync(cancellation);
        return await Invoke(() =>
        {
            EnsureBridge();
            string json;
            try
            {
                object activeObject = null;
                // Falls back to the active drawing when the session has none; activeObject marks
                // that case so only the fetched object is released.
                var target = drawing
                    ?? (activeObject = app.ActiveDrawing);
                try { json = Convert.ToString(app.Run(Module + "TakimListesi", target)) ?? ""; }
                finally
                {
                    if (activeObject != null && Marshal.IsComObject(target))
                        Marshal.ReleaseComObject(target);
                }
            }
            catch (Exception e) when (e is COMException or InvalidCastException)
            {
                throw new PlanException("BridgeMissing", e.Message);
            }
            // A reply starting with "ERROR|" is reported as CamBusy, carrying the full reply text.
            if (json.StartsWith("ERROR|", StringComparison.Ordinal))
                throw new PlanException("CamBusy", json);
            // A JSON "null" reply yields an empty list rather than null.
            return JsonSerializer.Deserialize<ToolRule[]>(json, DocumentStore.Json) ?? Array.Empty<ToolRule>();
        }, cancellation);
    }

    /// <summary>Etkin çizimin tam yolunu ve kaydedilmemiş değişiklik durumunu okur.</summary>
    public Task<(string Path, bool Dirty)> ReadUserDrawingStateAsync(
        CancellationToken cancellation = default) => Invoke(() =>
    {
        if (app == null) throw new PlanException("CamDisconnected");
        dynamic activeDrawing = app.ActiveDrawing;
        try
        {
            string path = Convert.ToString(activeDrawing.FullName) ?? "";
            return (path, (bool)activeDrawing.Modified);
        }
        finally { if (Marshal.IsComObject(activeDrawing)) Marshal.ReleaseComObject(activeDrawing); }
    }, cancellation);
}
