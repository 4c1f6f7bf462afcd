/*
 * Attaches to a running CAM application over COM, starting it if needed, and runs each call to it
 * on one dedicated STA thread that pumps a WPF dispatcher. Public async methods wrap their work in
 * Invoke, which moves it onto that thread after checking disposal and cancellation. ConnectAsync
 * polls TryConnect until the application reports it is initialised, then returns its current post
 * file name. The inspect and select methods read or switch the post file and compare full paths
 * and file hashes, so a missing, edited or unswitched post fails with a PlanException code.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using RenneRex.Core;

namespace RenneRex.AlphaCam;

public sealed partial class RenneRexSession : IAlphaCamSession, IDisposable
{
    private readonly Thread thread;
    /// <summary>
    /// The STA thread completes this with its own dispatcher, and Invoke awaits it, so calls made
    /// before the loop is running simply wait. Asynchronous continuations keep awaiting code from
    /// running on the STA thread inside SetResult.
    /// </summary>
    private readonly TaskCompletionSource<System.Windows.Threading.Dispatcher> ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private dynamic? app;
    private dynamic? drawing;
    private string workingFile = "";
    private string preparedFilePath = "";
    private string preparedFileHash = "";
    private string preparedWorkingPath = "";
    private JsonElement payload;
    private bool disposed;
    private bool bridgeAvailable;

    public RenneRexSession()
    {
        thread = new Thread(() =>
        {
            // The dispatcher is published before Run, which blocks this thread for as long as the
            // loop runs.
            ready.SetResult(System.Windows.Threading.Dispatcher.CurrentDispatcher);
            System.Windows.Threading.Dispatcher.Run();
        })
        { IsBackground = true, Name = "Nest Optimizer AlphaCAM STA" };
        // The apartment state must be set before Start, and the COM object is then only used from
        // this thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    private static string Module => RenneRexBridge.Descriptor.ProjectName + "." + RenneRexBridge.Descriptor.ModuleName + ".";

    private async Task<T> Invoke<T>(Func<T> action, CancellationToken cancellation)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        cancellation.ThrowIfCancellationRequested();
        return await (await ready.Task).InvokeAsync(() =>
        {
            // The check is repeated here because the work item may wait in the dispatcher queue
            // after the first check passed.
            cancellation.ThrowIfCancellationRequested();
            return action();
        }, System.Windows.Threading.DispatcherPriority.Normal, cancellation);
    }

    public async Task<string> ConnectAsync(CancellationToken cancellation = default)
    {
        // Returns at once if the application is already running and initialised.
        var post = await Invoke(TryConnect, cancellation);
        if (post is not null) return post;
        await Invoke(() =>
        {
            AlphaCamLauncher.StartIfStopped();
            return true;
        }, cancellation);
        // Polls every 500 ms for up to 90 seconds, which is about 180 attempts, before giving up
        // with CamStartupTimeout.
        var deadline = DateTime.UtcNow.AddSeconds(90);
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(500, cancellation);
            post = await Invoke(TryConnect, cancellation);
            if (post is not null) return post;
        }
        throw new PlanException("CamStartupTimeout");
    }

    private string? TryConnect()
    {
        if (app is null)
        {
            var clsid = new Guid("4FBD3D30-9E88-11D2-9906-00104B4AF281");
            var result = GetActiveObject(ref clsid, IntPtr.Zero, out var value);
            // A negative HRESULT means no running instance was found, and null tells ConnectAsync
            // to keep waiting.
            if (result < 0) return null;
            app = value;
        }
        try
        {
            // Null means not ready yet. An empty string means connected with no post, which
            // ConnectAsync treats as success.
            if (app is null || !(bool)app.Initialised) return null;
            return Convert.ToString(app.PostFileName) ?? "";
        }
        catch (COMException exception) when (exception.HResult is unchecked((int)0x80010001) or unchecked((int)0x8001010A))
        {
            // These two codes are treated as a busy server, so the app reference is kept and the
            // next poll retries.
            return null;
        }
        catch (COMException exception) when (exception.HResult is unchecked((int)0x80010108) or unchecked((int)0x800706BA))
        {
            // These codes are treated as a lost server, so the drawing and app are released and
            // the next attempt looks the object up again.
            ReleaseDrawing();
            if (app is not null && Marshal.IsComObject(app)) Marshal.ReleaseComObject(app);
            app = null;
            return null;
        }
    }

    public Task<CamContext> InspectAsync(CancellationToken cancellation = default) => Invoke(() =>
    {
        if (app is null) throw new PlanException("CamDisconnected");
        string post = Convert.ToString(app.PostFileName) ?? "";
        // The post's hash is recorded here so that UseSelectedPost can later reject a file that
        // changed in the meantime.
        return new CamContext(workingFile, workingFile, post, false, FileHash(post));
    }, cancellation);

    public async Task<CamContext> InspectPostAsync(string postFile, CancellationToken cancellation = default)
    {
        await ConnectAsync(cancellation);
        return await Invoke(() =>
        {
            if (app is null) throw new PlanException("CamDisconnected");
            if (string.IsNullOrWhiteSpace(postFile)) throw new PlanException("PostRequired");
            // Normalising to a full path makes later SameFile comparisons independent of how the
            // path was typed.
            var post = Path.GetFullPath(postFile);
            if (!File.Exists(post)) throw new PlanException("PostRequired");
            return new CamContext(workingFile, workingFile, post, false, FileHash(post));
        }, cancellation);
    }

    public Task<bool> SelectPostAsync(CamContext selected, CancellationToken cancellation = default) => Invoke(() =>
    {
        UseSelectedPost(selected);
        return true;
    }, cancellation);

    private void UseSelectedPost(CamContext selected)
    {
        if (app is null) throw new PlanException("CamDisconnected");
        if (string.IsNullOrWhiteSpace(selected.ActivePost) || !File.Exists(selected.ActivePost)) throw new PlanException("PostRequired");
        // An edit to the post since it was inspected changes its hash and fails here with
        // PostChanged.
        if (FileHash(selected.ActivePost) != selected.PostSha256) throw new PlanException("PostChanged");
        string current = Convert.ToString(app.PostFileName) ?? "";
        // If this post is already active and unchanged, SelectPost is not called at all.
        if (SameFile(current, selected.ActivePost) && FileHash(current) == selected.PostSha256)
            return;
        try
        {
            app.SelectPost(selected.ActivePost);
        }
        catch (COMException exception)
        {
            throw new PlanException("PostSelectionFailed", exception.Message);
        }
        // The name and hash are read again after the call, because SelectPost can return without
        // switching posts.
        current = Convert.ToString(app.PostFileName) ?? "";
        if (!SameFile(current, selected.ActivePost) || FileHash(current) != selected.PostSha256)
            throw new PlanException("PostSelectionFailed");
    }

    /// <summary>
    /// A blank path on either side gives false. Otherwise full paths are compared ignoring case.
    /// </summary>
    private static bool SameFile(string a, string b) => !string.IsNullOrWhiteSpace(a)
        && !string.IsNullOrWhiteSpace(b)
        && Path.GetFullPath(a).Equals(Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    [DllImport("oleaut32.dll")]
    private static extern int GetActiveObject(ref Guid clsid, IntPtr reserved, [MarshalAs(UnmanagedType.IUnknown)] out object value);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr handle, int command);
}
