/*
 * Drives the CAM application through late-bound COM calls, each run inside Invoke with the
 * caller's cancellation token. PrepareAsync connects, checks that the active drawing matches the
 * source, and saves it twice: first as a uniquely named baseline, then at the working path. It
 * then applies the chosen post, reads timing parameters, exports through a macro and maps the
 * export into a SessionDocument. The timing readers run the "SureDogrulama" macro on the held
 * drawing and parse its JSON, so they throw CamDisconnected until app and drawing are set.
 * ResetForArdSelectionAsync starts a new drawing only when the active one has no unsaved changes.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using RenneRex.Core;

namespace RenneRex.AlphaCam;

public sealed partial class RenneRexSession : IAlphaCamSession
{
    /// <summary>
    /// Returns both durations from a single macro run, unlike ReadInitialTimeAsync, which keeps
    /// only the path time.
    /// </summary>
    public async Task<(double PathSeconds,double OperationSeconds)> ReadTimingAuditAsync(CancellationToken cancellation = default)
    {
        return await Invoke(() =>
        {
            if (app == null || drawing == null) throw new PlanException("CamDisconnected");
            EnsureBridge();
            string result = app.GetType().InvokeMember("Run", System.Reflection.BindingFlags.InvokeMethod, null, app,
                new object?[] { Module + "SureDogrulama", drawing })?.ToString() ?? "";
            // A failure comes back as a string starting with "ERROR|" and becomes "CamBusy", as in
            // ReadInitialTimeAsync. An empty macro result becomes an empty string, which
            // JsonDocument.Parse rejects with an exception.
            if (result.StartsWith("ERROR|", StringComparison.Ordinal))
                throw new PlanException("CamBusy", result);
            using JsonDocument document = JsonDocument.Parse(result);
            var root = document.RootElement;
            // GetProperty throws when either key is absent, and GetDouble throws when the value is
            // not a JSON number.
            return (root.GetProperty("PathSeconds").GetDouble(), root.GetProperty("OperationSeconds").GetDouble());
        }, cancellation);
    }
    public async Task OpenSourceAsync(SourceSnapshot source, CancellationToken cancellation = default)
    {
        // The source is checked before connecting, so a failed check leaves the CAM application
        // untouched.
        await source.VerifySourceAsync(cancellation);
        await ConnectAsync(cancellation);
        await Invoke(() =>
        {
            // Uses the source path itself, not the WorkingPath that PrepareAsync stores.
            workingFile = source.SourcePath;
            ShowWorkingDrawing(); BringCamForward();
            drawing!.GetType().InvokeMember("Redraw", System.Reflection.BindingFlags.InvokeMethod, null, drawing, null);
            return true;
        }, cancellation);
    }

    public Task<bool> ResetForArdSelectionAsync(CancellationToken cancellation = default)
    {
        return Invoke(() =>
        {
            // With no connection the method returns false instead of throwing.
            if (TryConnect() == null) return false;
            var current = app!.GetType().InvokeMember("ActiveDrawing", System.Reflection.BindingFlags.GetProperty,
                null, app, null);
            try
            {
                // The unsaved check throws before anything is released or replaced, so edits stay
                // open; the finally block still releases the COM reference to current.
                if ((bool)current!.GetType().InvokeMember("Modified",
                    System.Reflection.BindingFlags.GetProperty, null, current, null)!)
                    throw new PlanException("CamDrawingUnsaved");
                // The held drawing is dropped before New replaces the active drawing.
                ReleaseDrawing();
                app.GetType().InvokeMember("New", System.Reflection.BindingFlags.InvokeMethod, null, app,
                    null);
                return true;
            }
            finally { if (Marshal.IsComObject(current)) Marshal.ReleaseComObject(current); }
        }, cancellation);
    }

    public Task<double> ReadInitialTimeAsync(UserSettings settings, CancellationToken cancellation = default)
    {
        return Invoke(() =>
        {
            if (app == null || drawing == null) throw new PlanException("CamDisconnected");
            EnsureBridge();
            // The post is applied only when a path is set; both context paths are the current
            // workingFile.
            if (!string.IsNullOrWhiteSpace(settings.PostFilePath))
                UseSelectedPost(new CamContext(workingFile, workingFile, settings.PostFilePath,
                    false, FileHash(settings.PostFilePath)));
            string result = app.GetType().InvokeMember("Run", System.Reflection.BindingFlags.InvokeMethod, null,
                app, new object?[] { Module + "SureDogrulama", drawing })?.ToString() ?? "";
            if (result.StartsWith("ERROR|", StringComparison.Ordinal))
                throw new PlanException("CamBusy", result);
            using var document = JsonDocument.Parse(result);
            return document.RootElement.GetProperty("PathSeconds").GetDouble();
        }, cancellation);
    }

    private void BringCamForward()
    {
        app!.GetType().InvokeMember("Visible", System.Reflection.BindingFlags.SetProperty, null, app, new object[] { true });
        var frame = app.GetType().InvokeMember("Frame", System.Reflection.BindingFlags.GetProperty, null, app, null);
        // The finally block releases the frame reference even when reading WindowHandle or the
        // window calls throw.
        try
        {
            var handle = (IntPtr)Convert.ToInt64(frame!.GetType().InvokeMember("WindowHandle",
                System.Reflection.BindingFlags.GetProperty, null, frame, null));
            ShowWindow(handle, 3);
            SetForegroundWindow(handle);
        }
        finally { if (Marshal.IsComObject(frame)) Marshal.ReleaseComObject(frame); }
    }

    public async Task<SessionDocument> PrepareAsync(
        SourceSnapshot source,
        UserSettings settings,
        IProgress<string>? progress,
        CancellationToken cancellation)
    {
        progress?.Report("ConnectingCam");
        await ConnectAsync(cancellation);
        var result = await Invoke(() =>
        {
            EnsureBridge();
            var opened = app!.GetType().InvokeMember(
                "ActiveDrawing", System.Reflection.BindingFlags.GetProperty, null, app, null);
            var openedPath = Convert.ToString(opened!.GetType().InvokeMember(
                "FullName", System.Reflection.BindingFlags.GetProperty, null, opened, null)) ?? "";
            // Either path counts as a match, so a drawing already opened from the working copy is
            // also accepted.
            bool sameSource = SameFile(openedPath, source.SourcePath) || SameFile(openedPath, source.WorkingPath);
            if (!sameSource)
            {
                // The reference is released here because it will not be stored in drawing.
                Marshal.ReleaseComObject(opened);
                throw new PlanException("WrongDrawing");
            }
            ReleaseDrawing();
            // From here the session holds the active drawing's reference as its own drawing.
            drawing = opened;
            workingFile = source.WorkingPath;
            BringCamForward();
            // The name is unique per call: "timing-baseline-" plus 32 hex digits from the GUID
            // plus ".ard", in the working file's folder.
            var baselineFile = Path.Combine(Path.GetDirectoryName(workingFile)!,
                "timing-baseline-" + Guid.NewGuid().ToString("N") + ".ard");
            drawing.GetType().InvokeMember("SaveAs", System.Reflection.BindingFlags.InvokeMethod, null,
                drawing, new object[] { baselineFile });
            // The second SaveAs comes last, so the drawing is saved at workingFile after the
            // baseline copy is written.
            drawing.GetType().InvokeMember("SaveAs", System.Reflection.BindingFlags.InvokeMethod, null,
                drawing, new object[] { workingFile });
            if (!string.IsNullOrWhiteSpace(settings.PostFilePath))
                UseSelectedPost(new CamContext(workingFile, workingFile, settings.PostFilePath,
                    false, FileHash(settings.PostFilePath)));
            // Timing parameters are read after the post is applied, so they reflect the selected
            // post.
            var timing = ReadTimingParameters();
            progress?.Report("Exporting");
            var export = Run("VerileriAktar","",cancellation);
            var mapped = Map(export, source);
            // The raw export is kept in payload, and the returned token is hashed from it.
            payload = export;
            CapturePreparedSnapshot();
            // OriginalPaths records the mapped paths before SizingRecognition.Apply runs on the
            // result.
            return mapped with { OriginalPaths = mapped.Paths, NativeDocumentToken = NativeHash(payload), TimingBaselinePath = baselineFile, TimingBaselineSha256 = FileHash(baselineFile), TimingParameters = timing, TimingPostPath = timing.PostPath, TimingPostSha256 = timing.PostSha256 };
        }, cancellation);
        // The source is verified again after all CAM work and before sizing recognition is
        // applied.
        await source.VerifySourceAsync(cancellation);
        return SizingRecognition.Apply(result, settings.SizingTools);
    }
}
