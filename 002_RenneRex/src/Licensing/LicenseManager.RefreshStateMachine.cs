/*
 * Refreshes the lease online through the shared request path in its refresh mode, which then
 * re-verifies the stored lease offline.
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
    internal async Task RefreshLeaseAsync(CancellationToken cancellationToken = default)
    {
        await this.ExecuteAsync(LazyStringTable.cx(), cancellationToken);
    }
}
