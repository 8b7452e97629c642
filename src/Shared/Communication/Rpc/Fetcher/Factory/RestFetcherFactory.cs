namespace Shared.Communication.Rpc.Fetcher.Factory;

/// <summary>
/// Makes the REST fetcher of one server.
/// </summary>
public static class RestFetcherFactory
{
    /// <param name="caCertificate">PEM of the only CA trusted; null accepts any certificate (to fetch the CA itself).</param>
    /// <param name="sourceAddress">Gives the local address to connect from, or null for any.</param>
    public static IRestFetcher Create(Uri baseUrl, string? caCertificate, int timeoutSeconds, int apiVersion, Func<string?> sourceAddress) =>
        new RestFetcher(baseUrl, caCertificate, timeoutSeconds, apiVersion, sourceAddress);
}
