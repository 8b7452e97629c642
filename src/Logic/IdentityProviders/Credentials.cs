namespace Shared.Client.Logic.IdentityProviders;

public class Credentials
{
    public string? Password { get; set; }
}
