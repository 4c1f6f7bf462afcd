using RenneRex.Core;
using RenneRex.Desktop.Licensing;
using Resources;
using System.Net.Http;
using System.Linq;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Licensing;

internal sealed partial class LicenseManager
{
    private void ApplyLease(LicenseEnvelope envelope, LicenseLease lease, string? token)
    {
        // The new state is persisted before the in-memory fields change, so a failed write leaves
        // memory at the previous lease.
        lock (syncRoot)
        {
            LicenseLocalState localState = state! with
            {
                // Generation grows by one per saved state; checked makes overflow throw instead of
                // wrapping.
                Generation = checked(state.Generation + 1),
                Envelope = envelope,
                DeviceToken = token,
                LicenseId = lease.LicenseId,
                ActivationId = lease.ActivationId,
                Sequence = lease.Sequence,
                ServerUtc = lease.ServerTimeUtc,
                HighestObservedUtc = lease.ServerTimeUtc,
                ServerOffsetTicks = (lease.ServerTimeUtc - timeProvider.GetUtcNow()).Ticks,
                PendingEvents = (state.PendingEvents ?? Array.Empty<LicenseClientEvent>()).Where(delegate(LicenseClientEvent item) {
                    // Events the server acknowledged are dropped by exact ordinal Id match. A null
                    // acknowledgement list keeps every pending event.
                    return !(lease.AcknowledgedEventIds ?? Array.Empty<string>()).Contains(item.Id, StringComparer.Ordinal);
                }).ToArray()
            };
            stateStore.A(localState);
            this.state = localState;
            Lease2 = lease;
            SetLastError(LazyStringTable.E());
            serverTimeUtc = lease.ServerTimeUtc;
            // Captures a monotonic timestamp at the same moment as the server time, anchoring
            // later elapsed-time calculations.
            serverTimestamp = timeProvider.GetTimestamp();
        }
    }

    private static string GetClientVersion() => Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? LazyStringTable.CT();

    internal void Activate(string code) => this.VerifyLease(code, true);

    /// <summary>
    /// If verification fails, falls back to the stored envelope. A failure there is ignored, so
    /// Lease2 keeps its previous value.
    /// </summary>
    private void RestoreLease()
    {
        try { this.VerifyLease(null, false); }
        catch (PlanException ex)
        {
            this.SetLastError(ex.Code);
            LicenseEnvelope? envelope = state?.Envelope;
            if (envelope is not null)
            {
                try { Lease2 = leaseVerifier.A(envelope); }
                catch (PlanException) { }
            }
        }
    }

    /// <summary>
    /// Fire-and-forget; TryRefreshAsync turns PlanException into a stored error, and Dispose
    /// cancels the run.
    /// </summary>
    internal void StartRefresh() => _ = this.TryRefreshAsync(this.shutdown.Token);

    /// <summary>
    /// Cancels first so the heartbeat loop and in-flight requests stop before their client and
    /// timer are disposed.
    /// </summary>
    public void Dispose()
    {
        this.shutdown.Cancel();
        this.timer?.Dispose();
        this.httpClient.Dispose();
        leaseVerifier.Dispose();
        this.shutdown.Dispose();
    }
}
