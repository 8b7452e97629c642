namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// Holds only a message, unlike ClaimsTokenInvalidException, which keeps a token id.
/// </summary>
public class InvalidClaimsTokenException : Exception
{
    public InvalidClaimsTokenException(string message) : base(message)
    {
    }
}
