namespace Shared.Client.Logic.Exceptions;

public class NewEntitlementTokenRequiredException : Exception
{
    /// <summary>
    /// tokenId is kept as given, null included, for callers to read.
    /// </summary>
    public NewEntitlementTokenRequiredException(string message, string? tokenId) : base(message)
    {
        TokenId = tokenId;
    }

    public string? TokenId { get; }
}
