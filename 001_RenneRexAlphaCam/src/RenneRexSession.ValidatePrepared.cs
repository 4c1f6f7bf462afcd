/*
 * Checks that a prepared session document still matches the drawing open in the CAM application,
 * then keeps a fresh data snapshot from it. The async entry point verifies the document's source
 * and connects before it runs the synchronous check through Invoke. That check reuses the active
 * drawing or opens the working file, and compares the snapshot hash with the document's token.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using RenneRex.Core;
using Task = System.Threading.Tasks.Task;

namespace RenneRex.AlphaCam;

public sealed partial class RenneRexSession : IAlphaCamSession, IDisposable
{
    void ValidatePrepared(SessionDocument document, CancellationToken cancellation)
    {
        if (app is null) throw new PlanException("CamDisconnected");
        // The session's working file must be the file this document was prepared from.
        if (document.Source is null || workingFile != document.Source.WorkingPath) throw new PlanException("WrongDrawing");
        EnsureBridge();
        object active = app.ActiveDrawing;
        // Setting active to null hands the reference to drawing, so the finally block does not
        // release it.
        try { if (SameFile(Convert.ToString(((dynamic)active).FullName) ?? "", workingFile)) { ReleaseDrawing(); drawing = active; active = null; } }
        finally { if (active is not null && Marshal.IsComObject(active)) Marshal.ReleaseComObject(active); }
        drawing ??= app.OpenTempDrawing(workingFile);
        JsonElement snapshot = Run("VerileriAktar", "", cancellation);
        // Either hash matching the token is enough.
        if (NativeHash(snapshot) != document.NativeDocumentToken && Hash(snapshot.GetRawText()) != document.NativeDocumentToken) throw new PlanException("WorkingCopyChanged");
        payload = snapshot;
    }

    public async Task ValidatePreparedAsync(SessionDocument document, CancellationToken cancellation = default)
    {
        if (document.Source is null) throw new PlanException("ArdRequired");
        await document.Source.VerifySourceAsync(cancellation);
        await ConnectAsync(cancellation);
        await Invoke(() => { ValidatePrepared(document, cancellation); return true; }, cancellation);
    }

    bool BridgeLoaded()
    {
        object? vbe = null;
        object? projects = null;
        try
        {
            vbe = app!.VBE;
            projects = ((dynamic)vbe).VBProjects;
            int count = Convert.ToInt32(((dynamic)projects).Count);
            // Items are read by index starting at 1, up to Count.
            for (int i = 1; i <= count; i++)
            {
                object item = ((dynamic)projects).Item(i);
                // The name match ignores case, and finally releases each item even when returning
                // early.
                try { if (string.Equals(Convert.ToString(((dynamic)item).Name), RenneRexBridge.Descriptor.ProjectName, StringComparison.OrdinalIgnoreCase)) return true; }
                finally { if (Marshal.IsComObject(item)) Marshal.ReleaseComObject(item); }
            }
            return false;
        }
        finally
        {
            if (projects is not null && Marshal.IsComObject(projects)) Marshal.ReleaseComObject(projects);
            if (vbe is not null && Marshal.IsComObject(vbe)) Marshal.ReleaseComObject(vbe);
        }
    }
}
