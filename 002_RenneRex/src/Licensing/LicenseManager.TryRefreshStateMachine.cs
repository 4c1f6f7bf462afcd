/*
 * Attempts an online refresh; a PlanException becomes the last error and the stored lease is
 * restored offline, while other exceptions still propagate.
 */
using RenneRex.Core;
using RenneRex.Desktop.Licensing;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Licensing;

internal sealed partial class LicenseManager
{
    private async Task TryRefreshAsync(CancellationToken cancellationToken)
    {
        try { await this.RefreshLeaseAsync(cancellationToken); }
        catch (PlanException ex) { this.SetLastError(ex.Code); this.RestoreLease(); }
    }
}
