namespace Shared.Client.Logic.IdentityProviders;

public class CredentialProvider : IdentityProvider
{
    public Credentials? Credentials { get; set; }
}
