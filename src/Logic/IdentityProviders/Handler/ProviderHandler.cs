namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Ties a session's controller logic to the identity provider it renews tokens with.
/// </summary>
public class ProviderHandler
{
    public ProviderHandler(IdentityProvider? identityProvider = null)
    {
        IdentityProvider = identityProvider;
    }

    public IdentityProvider? IdentityProvider { get; }
}
