namespace Shared.Utility.Url;

using System.Net;

public static class DNSLookup
{
    /// <summary>
    /// The addresses of the host; a lookup that outlasts the timeout throws an IOException.
    /// </summary>
    public static async Task<IPHostEntry> ResolveAsync(string host, int timeoutSeconds)
    {
        try
        {
            return await Dns.GetHostEntryAsync(host).WaitAsync(TimeSpan.FromSeconds(timeoutSeconds)).ConfigureAwait(false);
        }
        catch (TimeoutException e)
        {
            throw new IOException($"Lookup of '{host}' timed out.", e);
        }
    }
}
