/*
 * Holds a snapshot of OS proxy settings and can download the PAC script that an enabled auto
 * config URL points to.
 */
namespace Shared.Proxy;

using Shared.Debug;

public class OsProxyConfig
{
    public string AutoConfigUrl { get; set; } = "";

    public bool IsAutoConfigUrlEnabled { get; set; }

    public ProxyServerConfig HttpProxy { get; set; } = new();

    public int TotalProxies { get; set; }

    public string? ProxyOverride { get; set; }

    /// <summary>
    /// The PAC script behind an enabled auto config URL; empty without one or when it cannot be read.
    /// </summary>
    public async Task<string> GetProxyAutoConfigScriptAsync()
    {
        if (!IsAutoConfigUrlEnabled || string.IsNullOrEmpty(AutoConfigUrl))
        {
            return "";
        }

        try
        {
            // A new client per call with a 10-second timeout; an elapsed timeout surfaces as
            // TaskCanceledException, which is caught below.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            return await client.GetStringAsync(AutoConfigUrl).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // InvalidOperationException covers a relative or otherwise unusable URL; each listed
            // failure is logged and yields an empty script.
            Log.Warn($"Could not read the PAC script at '{AutoConfigUrl}': {e.Message}");
            return "";
        }
    }
}
