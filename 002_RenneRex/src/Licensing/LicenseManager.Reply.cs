/*
 * Gives the server's JSON reply its shape: a status, the signed lease envelope, an optional device
 * token and a code; callers here read Lease and DeviceToken.
 */
using RenneRex.Core;
using RenneRex.Desktop.Licensing;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Licensing;

internal sealed partial class LicenseManager
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    private sealed record Reply(string? Status, LicenseEnvelope? Lease, string? DeviceToken, string? Code);
}
