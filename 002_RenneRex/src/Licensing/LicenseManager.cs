/*
 * Provides a single instance that owns this installation's licence state: the store, the HTTP
 * client, the verifier and the server-time anchor. The gate semaphore allows one online request at
 * a time. syncRoot guards the state, the anchor and Lease2, so offline checks read a consistent
 * snapshot. Idle callbacks form a multicast delegate, updated without locks, that runs after each
 * online request.
 */
using RenneRex.Core;
using RenneRex.Desktop.Licensing;
using Resources;
using System.Net.Http;
using System.IO;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Licensing;

/// <summary>以离线凭证换取临时 lease、保存设备令牌并在线续租。</summary>
[Obfuscation(Exclude = false, ApplyToMembers = true)]
internal sealed partial class LicenseManager : IDisposable
{
    internal const string ApiUrl = $"https://license-server.example/api.php";

    private readonly LicenseStateStore stateStore;
    private readonly HttpClient httpClient;
    private readonly Func<CancellationToken, Task<LicenseHardware>> hardwareProvider;
    private readonly Func<string> installationIdProvider;
    private readonly TimeProvider timeProvider;
    private readonly bool recordLaunchEvent;
    private readonly RenneRex.Licensing.LicenseVerifier leaseVerifier;
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly object syncRoot = new();
    private readonly CancellationTokenSource shutdown = new();
    private LicenseLocalState? state;
    private LicenseHardware? hardware;
    /// <summary>
    /// serverTimeUtc is the last known server time and serverTimestamp the monotonic tick count
    /// taken at that moment; they are written as a pair.
    /// </summary>
    private DateTimeOffset serverTimeUtc;
    private long serverTimestamp;
    private PeriodicTimer? timer;
    private bool initialized;
    private string? lastError;
    private Action? idleCallbacks;

    /// <summary>
    /// Lazy builds the one instance on the first GetInstance call, even with concurrent callers.
    /// </summary>
    private static readonly Lazy<LicenseManager> instance = new(() => new LicenseManager());

    /// <summary>
    /// The state lives in the user's local application data folder; the hardware claims and the
    /// installation id come from this machine, and launches are recorded as client events.
    /// </summary>
    private LicenseManager()
    {
        stateStore = new LicenseStateStore(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LazyStringTable.ComponentName()));
        httpClient = new HttpClient();
        hardwareProvider = cancellationToken => Task.Run(HardwareLicenseReader.BuildLicense, cancellationToken);
        installationIdProvider = HardwareLicenseReader.GetMachineGuid;
        timeProvider = TimeProvider.System;
        recordLaunchEvent = true;
        // Reads the embedded resource text here; if the resource is missing, ReadResourceText
        // throws and the manager cannot be created.
        leaseVerifier = new RenneRex.Licensing.LicenseVerifier(ReadResourceText());
    }

    internal static LicenseManager GetInstance() => instance.Value;

    /// <summary>当前最新的离线 lease。</summary>
    internal LicenseLease? Lease2 { get; private set; }

    internal string? GetLastError() => lastError;

    private void SetLastError(string? error) => lastError = error;

    /// <summary>当前是否已具备有效离线 lease。</summary>
    internal bool TryRefresh()
    {
        // Offline only: records the error code and returns false instead of throwing a
        // PlanException.
        try { this.VerifyLease(null, false); return true; }
        catch (PlanException ex) { this.SetLastError(ex.Code); return false; }
    }

    /// <summary>是否已持有设备端子令牌（已在线激活至少一次）。</summary>
    internal bool IsActivated() => state?.DeviceToken is not null && state.ActivationId is not null;

    /// <summary>在线请求结束后调用。</summary>
    internal void AddIdleCallback(Action callback)
    {
        // Compare-and-swap loop that combines against the value last read and retries if another
        // thread changed the field, so concurrent adds are not lost.
        Action? current = idleCallbacks;
        Action expected;
        do
        {
            expected = current!;
            Action combined = (Action)Delegate.Combine(expected, callback)!;
            current = Interlocked.CompareExchange(ref idleCallbacks, combined, expected);
        } while (!ReferenceEquals(current, expected));
    }

    internal void RemoveIdleCallback(Action callback)
    {
        Action? current = idleCallbacks;
        Action expected;
        do
        {
            expected = current!;
            // Delegate.Remove drops the last occurrence of the callback and yields null once none
            // remain.
            Action remaining = (Action)Delegate.Remove(expected, callback)!;
            current = Interlocked.CompareExchange(ref idleCallbacks, remaining, expected);
        } while (!ReferenceEquals(current, expected));
    }

    /// <summary>
    /// Checks the stored lease offline at the server time projected from the last observed server
    /// time and the monotonic clock; with update set, the lease becomes Lease2.
    /// </summary>
    private void VerifyLease(string? feature, bool update)
    {
        LicenseLocalState? current;
        DateTimeOffset anchor;
        long timestamp;
        // State and anchor are copied under the lock and verified outside it, so a concurrent
        // ApplyLease cannot mix an old state with a new anchor.
        lock (syncRoot) { current = state; anchor = serverTimeUtc; timestamp = serverTimestamp; }
        if (current?.Envelope is null || current.ActivationId is null || current.LicenseId is null || hardware is null)
            throw new PlanException(LazyStringTable.T());
        // Elapsed time comes from the monotonic timestamp, so changing the local clock does not
        // shift it; the wall clock is passed as well.
        DateTimeOffset now = RenneRex.Licensing.LicenseVerifier.ProjectTime(anchor, timeProvider.GetElapsedTime(timestamp), timeProvider.GetUtcNow());
        LicenseLease lease = leaseVerifier.VerifyLease(current.Envelope, current.InstallationId, hardware, now, current.Sequence,
            current.ActivationId, current.LicenseId, feature);
        // Lease2 is published under the same lock ApplyLease uses.
        if (update) lock (syncRoot) Lease2 = lease;
    }

    /// <summary>
    /// Throws a PlanException when the embedded resource is absent; both readers are disposed
    /// either way.
    /// </summary>
    private static string ReadResourceText()
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(LazyStringTable.CS())
            ?? throw new PlanException(LazyStringTable.Cs());
        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }
}
