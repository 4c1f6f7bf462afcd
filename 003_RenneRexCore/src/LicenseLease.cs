namespace RenneRex.Core;

/// <summary>A signed lease as the licence service sends it: the Base64 payload and its signature.</summary>
public sealed record LicenseEnvelope(string Algorithm, string KeyId, string Payload, string Signature);

/// <summary>The lease JSON that a LicenseEnvelope's payload carries.</summary>
public sealed record LicenseLease(
    int FormatVersion,
    string Product,
    string KeyId,
    string LicenseId,
    string ActivationId,
    string InstallationId,
    long Sequence,
    long Revision,
    DateTimeOffset ServerTimeUtc,
    DateTimeOffset LeaseExpiresUtc,
    DateTimeOffset? ExpiresUtc,
    string Status,
    string? CustomerName,
    string[] Features,
    Dictionary<string, string> HardwareClaims,
    string Nonce,
    string RequestFingerprint,
    string[]? AcknowledgedEventIds = null);
