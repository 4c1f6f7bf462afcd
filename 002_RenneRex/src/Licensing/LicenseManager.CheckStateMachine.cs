/*
 * Handles online activation and the shared step that stores a verified lease. CheckAsync
 * normalises a licence code and posts it with a fresh nonce, the hardware claims and up to 20
 * pending events. The verifier checks the signed reply, and ApplyLease saves the new state before
 * publishing it. RestoreLease falls back to verifying the stored envelope alone, and Dispose stops
 * background work before freeing what that work uses.
 */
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
    /// <summary>
    /// Builds the next state under syncRoot so VerifyLease never reads a new state with an old time
    /// anchor; checked arithmetic makes a Generation overflow throw instead of wrapping.
    /// </summary>
    private void ApplyLease(LicenseEnvelope envelope, LicenseLease lease, string? token)
    {
        lock (syncRoot)
        {
            LicenseLocalState localState = state! with
            {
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
                    // Drops pending events the server acknowledged, compared ordinally; e.g.
                    // pending {a,b,c} with acknowledgements {b} leaves {a,c}, and a null list
                    // keeps all.
                    return !(lease.AcknowledgedEventIds ?? Array.Empty<string>()).Contains(item.Id, StringComparer.Ordinal);
                }).ToArray()
            };
            // The store is written before the field is replaced, so a failed write leaves the
            // in-memory state at the previous generation.
            stateStore.A(localState);
            this.state = localState;
            Lease2 = lease;
            SetLastError(LazyStringTable.E());
            // This server time and monotonic timestamp pair is the anchor VerifyLease projects
            // from.
            serverTimeUtc = lease.ServerTimeUtc;
            serverTimestamp = timeProvider.GetTimestamp();
        }
    }

    private static string GetClientVersion() => Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? LazyStringTable.CT();

    /// <summary>
    /// Activates online with a licence code: spaces and hyphens are dropped and letters
    /// uppercased, as the window's help text says; the signed lease must answer this request.
    /// </summary>
    internal async Task CheckAsync(string key, CancellationToken cancellationToken)
    {
        if (!initialized) await this.InitializeAsync(cancellationToken);
        // E.g. the key " ab-cd 12" becomes "ABCD12".
        string code = new string(key.Where(character => !char.IsWhiteSpace(character) && character != '-').ToArray()).ToUpperInvariant();
        await gate.WaitAsync(cancellationToken);
        try
        {
            // 32 random bytes give a 64-character hex nonce that VerifyActivation checks the reply
            // against.
            string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            object body = new
            {
                action = LazyStringTable.f(), mode = LazyStringTable.cy(), nonce, client_id = state!.InstallationId, license_key = code,
                claims = hardware!.Claims, fingerprint = hardware.Fingerprint, client_version = GetClientVersion(),
                events = (state.PendingEvents ?? Array.Empty<LicenseClientEvent>()).Take(20).ToArray()
            };
            Reply reply = await this.PostAsync(body, cancellationToken);
            LicenseLease lease = leaseVerifier.VerifyActivation(reply.Lease!, nonce, state.InstallationId, hardware, null, state.Sequence,
                null, state.ServerUtc);
            ApplyLease(reply.Lease!, lease, reply.DeviceToken);
            VerifyLease(null, true);
        }
        finally { gate.Release(); idleCallbacks?.Invoke(); }
    }

    internal void Activate(string code) => this.VerifyLease(code, true);

    /// <summary>
    /// When the full offline check fails, the error is kept and the stored envelope alone is
    /// verified, so Lease2 may still be set; a second failure leaves Lease2 unchanged.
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
                try { Lease2 = leaseVerifier.Verify(envelope); }
                catch (PlanException) { }
            }
        }
    }

    internal void StartRefresh() => _ = this.TryRefreshAsync(this.shutdown.Token);

    /// <summary>
    /// Cancels first so the heartbeat loop and background refreshes stop before the timer and
    /// client are disposed.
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
