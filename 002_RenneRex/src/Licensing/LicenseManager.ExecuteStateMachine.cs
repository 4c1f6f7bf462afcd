/*
 * Runs refresh and release requests for an activated installation. Under the gate, it posts the
 * stored activation id and device token with a fresh nonce. It then verifies the reply against the
 * stored licence and activation ids and stores it through ApplyLease.
 */
using RenneRex.Core;
using RenneRex.Desktop.Licensing;
using Resources;
using System.Net.Http;
using System.Linq;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace Licensing;

internal sealed partial class LicenseManager
{
    private async Task ExecuteAsync(string mode, CancellationToken cancellationToken)
    {
        if (!initialized) await this.InitializeAsync(cancellationToken);
        await gate.WaitAsync(cancellationToken);
        try
        {
            // Without a device token and activation id there is nothing to send, so this throws
            // before any network call.
            if (!IsActivated()) throw new PlanException(LazyStringTable.T());
            string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            object body = new
            {
                action = LazyStringTable.f(), mode, nonce, client_id = state!.InstallationId,
                activation_id = state.ActivationId, device_token = state.DeviceToken, claims = hardware!.Claims,
                fingerprint = hardware.Fingerprint, client_version = GetClientVersion(),
                events = (state.PendingEvents ?? Array.Empty<LicenseClientEvent>()).Take(20).ToArray()
            };
            Reply reply = await this.PostAsync(body, cancellationToken);
            LicenseLease lease = leaseVerifier.VerifyActivation(reply.Lease!, nonce, state!.InstallationId, hardware!, state.ActivationId, state.Sequence,
                state.LicenseId, state.ServerUtc);
            // A release (the cw mode) stores a null device token, so IsActivated turns false;
            // refresh keeps the token.
            ApplyLease(reply.Lease!, lease, mode == LazyStringTable.cw() ? null : state.DeviceToken);
            // Only a refresh re-verifies offline; a release records a status value as the last
            // error instead.
            if (mode == LazyStringTable.cx()) VerifyLease(null, true); else SetLastError(LazyStringTable.cY());
        }
        finally { gate.Release(); idleCallbacks?.Invoke(); }
    }
}
