namespace Shared.Client.Logic.Exceptions;

public class NewClaimsTokenRequiredException : Exception
{
    public string? TokenId { get; set; }
}
