namespace Shared.Client.Logic.Components.UserAction.Types;

public class RemedyProperties
{
    public RemedyProperties(string? claimSuffix, Guid providerId, string? remedyName)
    {
    }

    public string ClaimSuffix { get; set; }

    public Guid ProviderId { get; set; }
}
