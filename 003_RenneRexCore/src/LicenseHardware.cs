/*
 * Builds a hardware record from claim pairs: each value is upper-cased, and the pairs are joined
 * in key order and hashed with SHA-256 into a hex fingerprint.
 */
namespace RenneRex.Core;

/// <summary>Normalized protected fingerprint claims used for device recognition and change tolerance.</summary>
public sealed record LicenseHardware(Dictionary<string, string> Claims, string Fingerprint)
{
    public static LicenseHardware FromClaims(IReadOnlyDictionary<string, string> claims)
    {
        var normalized = claims.ToDictionary(p => p.Key, p => p.Value.ToUpperInvariant(), StringComparer.Ordinal);
        // Ordinal key sorting makes the fingerprint independent of the input dictionary's
        // enumeration order.
        var canonical = string.Join(da.jg.BP(), normalized.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + da.jg.cu() + p.Value));
        return new LicenseHardware(normalized, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(canonical))));
    }
}
