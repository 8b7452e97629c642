/*
 * Identifies a remedy by its claim suffix, its identity provider and its name.
 */
namespace Shared.Client.Logic.Components.UserAction.Types;

public class RemedyProperties
{
    public RemedyProperties(string? claimSuffix, Guid providerId, string? remedyName)
    {
        ClaimSuffix = claimSuffix;
        ProviderId = providerId;
        RemedyName = remedyName;
    }

    public string ClaimSuffix { get; }

    /// <summary>
    /// An empty id makes a password remedy use the session's own provider.
    /// </summary>
    public Guid ProviderId { get; }

    public string? RemedyName { get; }
}
