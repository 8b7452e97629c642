namespace Shared.Client.Logic.IdentityProviders.Handler;

public class ProviderHandler
{
}
