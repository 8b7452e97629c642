/*
 * A disposable REST client: connect, reset the connection, fetch JSON with an optional
 * authorization header and extra timeout, and upload a file.
 */
namespace Shared.Communication.Rpc.Fetcher.Factory;

public interface IRestFetcher : IDisposable
{
    Task ConnectAsync();

    void ResetConnection();

    Task<TOut> FetchAsync<TOut, TIn>(string location, TIn data, AuthorizationHeader? header, int extraTimeout) where TOut : new();

    Task UploadAsync(string location, string filePath, AuthorizationHeader header);
}
