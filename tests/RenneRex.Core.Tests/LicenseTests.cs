/*
 * Signs leases with an in-memory RSA key and checks that LicenseVerifier accepts them for the
 * right installation, hardware, activation, sequence and time. It also checks that forged,
 * mismatched, stale or inactive leases are refused with the expected PlanException codes. Lease
 * builds one lease from fixed ids and Machine's claims, and Sign serializes it with the verifier's
 * own JSON options and signs those exact bytes, so any payload change breaks the signature.
 * Minimum key size, time projection against the local clock and hardware fingerprints are covered
 * too.
 */
using System.Security.Cryptography;
using System.Text.Json;
using RenneRex.Licensing;

namespace RenneRex.Core.Tests;

public class LicenseTests
{
    // The key pair lives in memory for this test run only.
    static readonly RSA Key = RSA.Create(3072);
    /// <summary>
    /// A fixed moment keeps every lease and expiry check repeatable.
    /// </summary>
    static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Fresh ids come from each run, and the verify calls must pass the same ones the lease holds.
    /// </summary>
    static readonly string Installation = Guid.NewGuid().ToString(), Activation = Guid.NewGuid().ToString(), Licence = Guid.NewGuid().ToString();

    static string Hash(string value) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Four hashed claims are set, for board, disk, volume and cpu; no bios claim is set.
    /// </summary>
    static readonly LicenseHardware Machine = LicenseHardware.FromClaims(new Dictionary<string, string>
    {
        [da.jg.Bx()] = Hash("board"), [da.jg.BY()] = Hash("disk"), [da.jg.By()] = Hash("volume"), [da.jg.BZ()] = Hash("cpu")
    });

    /// <summary>
    /// The lease has sequence 3, revision 1 and server time Now, is valid for seven days within a
    /// one-year licence, grants optimize, and carries a nonce of 64 'a' characters that
    /// VerifyActivation must see again.
    /// </summary>
    static LicenseLease Lease(string? status = null, Dictionary<string, string>? claims = null) => new(
        1, da.jg.BS(), "key-1", Licence, Activation, Installation, 3, 1, Now, Now.AddDays(7), Now.AddYears(1),
        status ?? da.jg.Bs(), "Customer", ["optimize"], claims ?? Machine.Claims, new string('a', 64), Machine.Fingerprint);

    static LicenseEnvelope Sign(LicenseLease lease)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(lease, LicenseVerifier.JsonOptions);
        // The signature uses SHA-256 with PKCS#1 v1.5 padding, and the envelope carries payload
        // and signature as Base64.
        var signature = Key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return new LicenseEnvelope(da.jg.Br(), lease.KeyId, Convert.ToBase64String(payload), Convert.ToBase64String(signature));
    }

    /// <summary>
    /// The verifier receives only the public key, as PEM.
    /// </summary>
    static LicenseVerifier Verifier() => new(Key.ExportSubjectPublicKeyInfoPem());

    [Fact]
    public void A_signed_lease_verifies_for_its_machine_and_activation()
    {
        using var verifier = Verifier();
        var envelope = Sign(Lease());

        // A sequence argument of 3 equal to the lease's passes, as does a time one day into the
        // seven-day lease.
        var lease = verifier.VerifyLease(envelope, Installation, Machine, Now.AddDays(1), 3, Activation, Licence, "optimize");
        Assert.Equal("Customer", lease.CustomerName);

        // Activation passes with the matching nonce and a prior sequence of 2, one below the
        // lease's 3.
        var activated = verifier.VerifyActivation(envelope, new string('a', 64), Installation, Machine, null, 2, null, Now.AddMinutes(-1));
        Assert.Equal(3, activated.Sequence);
    }

    [Fact]
    public void Lease_verification_refuses_forgeries_other_machines_and_stale_leases()
    {
        using var verifier = Verifier();
        var envelope = Sign(Lease());
        string Code(Action action) => Assert.Throws<PlanException>(action).Code;

        // The payload now says sequence 9 but keeps the old signature.
        var forged = envelope with { Payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(Lease() with { Sequence = 9 }, LicenseVerifier.JsonOptions)) };
        Assert.Equal(da.jg.BR(), Code(() => verifier.Verify(forged)));
        // Algorithm none, another product, another installation, a required sequence of 4 above
        // the lease's 3, another nonce, and a prior sequence equal to 3 all give BR.
        Assert.Equal(da.jg.BR(), Code(() => verifier.Verify(envelope with { Algorithm = "none" })));
        Assert.Equal(da.jg.BR(), Code(() => verifier.Verify(Sign(Lease() with { Product = "Other" }))));
        Assert.Equal(da.jg.BR(), Code(() => verifier.VerifyLease(envelope, Guid.NewGuid().ToString(), Machine, Now, 3, Activation, Licence)));
        Assert.Equal(da.jg.BR(), Code(() => verifier.VerifyLease(envelope, Installation, Machine, Now, 4, Activation, Licence)));
        Assert.Equal(da.jg.BR(), Code(() => verifier.VerifyActivation(envelope, new string('b', 64), Installation, Machine, null, 2, null, Now)));
        Assert.Equal(da.jg.BR(), Code(() => verifier.VerifyActivation(envelope, new string('a', 64), Installation, Machine, null, 3, null, Now)));

        // Only the 40-weight claim matches: 40 of 95 is below 70 %.
        var other = LicenseHardware.FromClaims(new Dictionary<string, string>
        {
            [da.jg.Bx()] = Hash("board"), [da.jg.BY()] = Hash("other disk"), [da.jg.By()] = Hash("other volume"), [da.jg.BZ()] = Hash("other cpu")
        });
        Assert.Equal(da.jg.Bw(), Code(() => verifier.VerifyLease(envelope, Installation, other, Now, 3, Activation, Licence)));

        // Eight days is past the lease, export is not a granted feature, expired status gives BV
        // and revoked status gives Bu.
        Assert.Equal(da.jg.Bv(), Code(() => verifier.VerifyLease(envelope, Installation, Machine, Now.AddDays(8), 3, Activation, Licence)));
        Assert.Equal(da.jg.BW(), Code(() => verifier.VerifyLease(envelope, Installation, Machine, Now, 3, Activation, Licence, "export")));
        Assert.Equal(da.jg.BV(), Code(() => verifier.VerifyLease(Sign(Lease(da.jg.Bt())), Installation, Machine, Now, 3, Activation, Licence)));
        Assert.Equal(da.jg.Bu(), Code(() => verifier.VerifyLease(Sign(Lease(da.jg.BU())), Installation, Machine, Now, 3, Activation, Licence)));
    }

    [Fact]
    public void Short_keys_and_clock_rollback_are_refused()
    {
        using var small = RSA.Create(2048);
        // A 2048-bit key is refused when the verifier is built.
        Assert.Throws<PlanException>(() => new LicenseVerifier(small.ExportSubjectPublicKeyInfoPem()));

        // The result is the later of base plus elapsed and the local clock. Two hours elapsed
        // beats a clock at +1 h, and a clock 4 min past zero elapsed is taken. At 6 min past, BX
        // is raised.
        Assert.Equal(Now.AddHours(2), LicenseVerifier.ProjectTime(Now, TimeSpan.FromHours(2), Now.AddHours(1)));
        Assert.Equal(Now.AddMinutes(4), LicenseVerifier.ProjectTime(Now, TimeSpan.Zero, Now.AddMinutes(4)));
        Assert.Equal(da.jg.BX(), Assert.Throws<PlanException>(() => LicenseVerifier.ProjectTime(Now, TimeSpan.Zero, Now.AddMinutes(6))).Code);
    }

    [Fact]
    public void Hardware_claims_give_one_fingerprint_whatever_their_case_and_order()
    {
        var a = LicenseHardware.FromClaims(new Dictionary<string, string> { ["x"] = "ab", ["y"] = "cd" });
        var b = LicenseHardware.FromClaims(new Dictionary<string, string> { ["y"] = "CD", ["x"] = "AB" });
        var c = LicenseHardware.FromClaims(new Dictionary<string, string> { ["X"] = "ab", ["y"] = "cd" });

        // Order and value case leave the fingerprint unchanged but key case does not; values are
        // stored upper case.
        Assert.Equal(a.Fingerprint, b.Fingerprint);
        Assert.NotEqual(a.Fingerprint, c.Fingerprint);
        Assert.Equal("AB", a.Claims["x"]);
    }
}
