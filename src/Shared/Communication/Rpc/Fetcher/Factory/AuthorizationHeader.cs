/*
 * Holds the value that RestFetcher sends as the HTTP Authorization header.
 */
namespace Shared.Communication.Rpc.Fetcher.Factory;

public class AuthorizationHeader
{
    public string Authorization { get; set; }
}
