/*
 * Releases this activation online through the shared request path; the stored device token is
 * cleared, so IsActivated becomes false.
 */
using RenneRex.Core;
using RenneRex.Desktop.Licensing;
using Resources;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Licensing;

internal sealed partial class LicenseManager
{
    internal async Task ReleaseLeaseAsync(CancellationToken cancellationToken = default)
    {
        await ExecuteAsync(LazyStringTable.cw(), cancellationToken);
    }
}
