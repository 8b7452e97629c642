namespace Shared.Client.Logic.IdentityProviders;

public class SamlProvider : IdentityProvider
{
}
