namespace Shared.Client.Logic.Exceptions;

public class ClaimsTokenInvalidException : Exception
{
    public string? TokenId { get; set; }
}
