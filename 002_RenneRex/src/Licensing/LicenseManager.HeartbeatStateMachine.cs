/*
 * Loops on the one-minute timer, refreshing the lease while the installation stays activated;
 * cancelling the shutdown token in Dispose ends the loop quietly.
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
    private async Task HeartbeatAsync()
    {
        try
        {
            while (await timer!.WaitForNextTickAsync(shutdown.Token))
            {
                if (IsActivated())
                {
                    await this.TryRefreshAsync(shutdown.Token);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
