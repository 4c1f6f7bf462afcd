/*
 * Verifies signed license envelopes offline. Verify checks the RSA PKCS#1 SHA-256 signature,
 * deserializes the lease and enforces structural limits. VerifyActivation and VerifyLease both
 * call Verify and then VerifyHardware, and then compare the lease with state the caller holds.
 * ProjectTime limits how far a projected clock may lag an observed one.
 */
using RenneRex.Core;
using System.Security.Cryptography;
using System.Text.Json;
using PlanException = RenneRex.Core.PlanException;

namespace RenneRex.Licensing;
/// <summary>Offline RSA verifier for signed license leases.</summary>
public sealed class LicenseVerifier : IDisposable
{
    public const string ProductName = "NestOptimizer";
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Weights sum to 100, so the thresholds in VerifyHardware read as percentages; Verify rejects
    /// any lease claim key not listed here.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> ClaimWeights = new Dictionary<string, int> { [da.jg.Bx()] = 40, [da.jg.BY()] = 20, [da.jg.By()] = 20, [da.jg.BZ()] = 15, [da.jg.Bz()] = 5 };
    private readonly RSA rsa = RSA.Create();
    /// <summary>
    /// Keys under 3072 bits are refused at construction, before any envelope can be checked.
    /// </summary>
    public LicenseVerifier(string publicKeyPem) { rsa.ImportFromPem(publicKeyPem); if (rsa.KeySize < 3072) throw new PlanException(da.jg.BR()); }

    public LicenseLease Verify(LicenseEnvelope envelope)
    {
        try
        {
            // Length caps are checked before base64 decoding.
            if (envelope.Algorithm != da.jg.Br() || string.IsNullOrWhiteSpace(envelope.KeyId) || envelope.KeyId.Length > 80 || envelope.Payload.Length > 24000 || envelope.Signature.Length > 2048) throw Invalid();
            var payload = Convert.FromBase64String(envelope.Payload); var signature = Convert.FromBase64String(envelope.Signature);
            // The signature covers the raw decoded payload bytes, so it is checked before any JSON
            // parsing.
            if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw Invalid();
            var lease = JsonSerializer.Deserialize<LicenseLease>(payload, JsonOptions) ?? throw Invalid();
            if (lease.FormatVersion != 1 || lease.Product != da.jg.BS() || lease.KeyId != envelope.KeyId || !Guid.TryParse(lease.LicenseId, out _) || !Guid.TryParse(lease.ActivationId, out _) || !Guid.TryParse(lease.InstallationId, out _) || lease.Sequence < 1 || lease.Revision < 1 || lease.ServerTimeUtc == default || lease.CustomerName == null || lease.CustomerName.Length > 180 || lease.Features == null || lease.HardwareClaims == null || lease.HardwareClaims.Count > 5 || lease.Nonce == null || lease.Nonce.Length != 64 || lease.RequestFingerprint == null || lease.RequestFingerprint.Length != 64) throw Invalid();
            foreach (var claim in lease.HardwareClaims)
                if (!ClaimWeights.ContainsKey(claim.Key) || claim.Value == null || claim.Value.Length != 64 || !claim.Value.All(char.IsAsciiHexDigit)) throw Invalid();
            var acknowledged = lease.AcknowledgedEventIds; if (acknowledged != null && (acknowledged.Length > 20 || acknowledged.Any(e => !Guid.TryParse(e, out _)))) throw Invalid();
            if (!new[] { da.jg.Bs(), da.jg.BT(), da.jg.Bt(), da.jg.BU() }.Contains(lease.Status)) throw Invalid();
            // For the status VerifyLease treats as usable, the lease window must end after server
            // time, span at most 30 days and not outlast ExpiresUtc when that is set.
            if (lease.Status == da.jg.Bs() && (lease.LeaseExpiresUtc <= lease.ServerTimeUtc || lease.LeaseExpiresUtc - lease.ServerTimeUtc > TimeSpan.FromDays(30) || lease.ExpiresUtc is { } activeExpiry && lease.LeaseExpiresUtc > activeExpiry)) throw Invalid();
            return lease;
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or JsonException or CryptographicException or NullReferenceException) { throw Invalid(); }
    }
    /// <summary>
    /// Sequence must strictly exceed lastSequence, so an earlier response cannot be reused; a null
    /// activationId or licenseId skips that comparison.
    /// </summary>
    public LicenseLease VerifyActivation(LicenseEnvelope envelope, string nonce, string installationId, LicenseHardware hardware,
        string? activationId, long lastSequence, string? licenseId, DateTimeOffset notBefore)
    { var lease = Verify(envelope); VerifyHardware(lease, installationId, hardware); if (lease.Nonce != nonce || lease.RequestFingerprint != hardware.Fingerprint || activationId != null && lease.ActivationId != activationId || licenseId != null && lease.LicenseId != licenseId || lease.Sequence <= lastSequence || lease.ServerTimeUtc < notBefore) throw Invalid(); return lease; }

    public LicenseLease VerifyLease(LicenseEnvelope envelope, string installationId, LicenseHardware hardware, DateTimeOffset now, long minimumSequence,
        string activationId, string licenseId, string? feature = null)
    {
        var lease = Verify(envelope); VerifyHardware(lease, installationId, hardware);
        // Unlike activation, an equal sequence passes here, so a stored lease can be re-verified.
        if (lease.ActivationId != activationId || lease.LicenseId != licenseId || lease.Sequence < minimumSequence) throw Invalid();
        if (lease.Status != da.jg.Bs()) throw new PlanException(lease.Status == da.jg.Bt() ? da.jg.BV() : da.jg.Bu());
        // If now is also past ExpiresUtc, a different message reports overall expiry rather than
        // an expired lease window.
        if (now >= lease.LeaseExpiresUtc) throw new PlanException(lease.ExpiresUtc is { } expiry && now >= expiry ? da.jg.BV() : da.jg.Bv());
        if (feature != null && !lease.Features.Contains(feature, StringComparer.Ordinal)) throw new PlanException(da.jg.BW());
        return lease;
    }

    private static void VerifyHardware(LicenseLease lease, string installationId, LicenseHardware hardware)
    {
        if (lease.InstallationId != installationId) throw Invalid();
        int expectedWeight = 0;
        int matchedWeight = 0;
        int machineRequiredMatched = 0;
        foreach (var (key, weight) in ClaimWeights)
        {
            // This counts weight for every claim the machine reports, whether or not the lease has
            // it, so at least 60 points of claim kinds must be present locally.
            if (hardware.Claims.ContainsKey(key)) machineRequiredMatched += weight;
            if (!lease.HardwareClaims.TryGetValue(key, out var expected)) continue;
            expectedWeight += weight;
            if (hardware.Claims.TryGetValue(key, out var value) && StringComparer.OrdinalIgnoreCase.Equals(value, expected)) matchedWeight += weight;
        }
        // Example: the lease holds all five claims (100). The machine has all five but matches
        // only the 40, 20 and 15 claims, so 75 of 100 is 75 percent, which passes the 70 percent
        // bar.
        if (expectedWeight < 60 || machineRequiredMatched < 60 || hardware.Claims.Count < 2 || matchedWeight * 100.0 / expectedWeight < 70) throw new PlanException(da.jg.Bw());
    }

    public static DateTimeOffset ProjectTime(DateTimeOffset anchor, TimeSpan elapsed, DateTimeOffset observed)
    {
        DateTimeOffset lease;
        try
        {
            lease = anchor + elapsed;
        }
        catch (ArgumentOutOfRangeException)
        {
            throw Invalid();
        }

        // Lagging more than five minutes fails; otherwise the later of the two times is returned,
        // so the result is never earlier than observed.
        if (lease < observed && observed - lease > TimeSpan.FromMinutes(5)) throw new PlanException(da.jg.BX());
        return lease > observed ? lease : observed;
    }
    /// <summary>
    /// Signature, format, overflow and key-size failures all share this message.
    /// </summary>
    private static PlanException Invalid() => new(da.jg.BR());
    public void Dispose() => rsa.Dispose();
}
