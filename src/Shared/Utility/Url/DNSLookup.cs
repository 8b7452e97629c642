namespace Shared.Utility.Url;

using System.Net;

public static class DNSLookup
{
    public static Task<IPHostEntry> ResolveAsync(string host, int timeoutSeconds) => throw new NotImplementedException();
}
