using RenneRex.Core;
using Resources;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Licensing;

internal sealed partial class LicenseManager
{
    /// <summary>
    /// Posts one request to the licence service; an unreachable service and an error reply both
    /// become a PlanException, with the service's own code when it sends one.
    /// </summary>
    private async Task<Reply> PostAsync(object body, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        try { response = await httpClient.PostAsJsonAsync(ApiUrl, body, RenneRex.Licensing.LicenseVerifier.JsonOptions, cancellationToken); }
        catch (HttpRequestException) { throw new PlanException(LazyStringTable.cz()); }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { throw new PlanException(LazyStringTable.cz()); }
        using (response)
        {
            Reply? reply = null;
            try { reply = await response.Content.ReadFromJsonAsync<Reply>(RenneRex.Licensing.LicenseVerifier.JsonOptions, cancellationToken); }
            catch (JsonException) { }
            if (!response.IsSuccessStatusCode || reply?.Lease is null)
                throw new PlanException(string.IsNullOrEmpty(reply?.Code) ? LazyStringTable.cZ() : reply.Code);
            return reply;
        }
    }
}
