namespace Shared.Client.Logic.Exceptions;

public class NewEntitlementTokenRequiredException : Exception
{
    public string? TokenId { get; set; }
}
