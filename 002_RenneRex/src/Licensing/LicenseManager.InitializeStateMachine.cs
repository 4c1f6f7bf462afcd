/*
 * Loads the hardware claims and stored state once, records a launch event, restores the lease, and
 * starts the one-minute heartbeat.
 */
using RenneRex.Core;
using RenneRex.Desktop.Licensing;
using Resources;
using System.Net.Http;
using System.Linq;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Licensing;

internal sealed partial class LicenseManager
{
    /// <summary>读取本地状态；lease 无效且已激活时在线续租，并启动定时续租。</summary>
    internal async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        if (initialized) return;

        // Hardware collection is bounded at 20 seconds; a timeout throws and leaves the manager
        // uninitialised.
        hardware = await hardwareProvider.Invoke(cancellationToken).WaitAsync(TimeSpan.FromSeconds(20), cancellationToken);

        state = stateStore.CollectStates()
            ?? new LicenseLocalState(installationIdProvider(), 0, null, null, null, null, 0, default, default, 0, null);
        // A stored state from another machine id is rejected before anything is marked
        // initialised.
        if (state.InstallationId != installationIdProvider())
        {
            throw new PlanException(LazyStringTable.CH());
        }

        initialized = true;
        // The anchor is rebuilt from the saved offset; e.g. an offset of +5 minutes puts the
        // anchor five minutes past the local clock.
        serverTimeUtc = timeProvider.GetUtcNow() + TimeSpan.FromTicks(state.ServerOffsetTicks);
        serverTimestamp = timeProvider.GetTimestamp();
        if (recordLaunchEvent)
        {
            // Keeps at most 127 older events plus the new launch event, capping the queue at 128.
            LicenseClientEvent[] events = (state.PendingEvents ?? Array.Empty<LicenseClientEvent>()).TakeLast(127)
                .Append(new LicenseClientEvent(Guid.NewGuid().ToString(), LazyStringTable.cX(), timeProvider.GetUtcNow()))
                .ToArray();
            LicenseLocalState localState = state with
            {
                Generation = checked(state.Generation + 1),
                PendingEvents = events
            };
            stateStore.A(localState);
            state = localState;
        }
        this.RestoreLease();
        // Goes online only when the offline check fails and a device token exists.
        if (!this.TryRefresh() && this.IsActivated()) await this.TryRefreshAsync(cancellationToken);
        if (timer is null)
        {
            timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
            _ = this.HeartbeatAsync();
        }
    }
}
