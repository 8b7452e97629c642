namespace Shared.Client.Logic.Exceptions;

public class ClaimsTokenInvalidException : Exception
{
    /// <summary>
    /// tokenId is stored as given and may be null.
    /// </summary>
    public ClaimsTokenInvalidException(string message, string? tokenId) : base(message)
    {
        TokenId = tokenId;
    }

    public string? TokenId { get; }
}
