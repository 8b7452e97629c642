namespace Shared.Client.Logic.Exceptions;

public class NewClaimsTokenRequiredException : Exception
{
    /// <summary>
    /// tokenId is kept exactly as given; it may be null.
    /// </summary>
    public NewClaimsTokenRequiredException(string message, string? tokenId) : base(message)
    {
        TokenId = tokenId;
    }

    public string? TokenId { get; }
}
