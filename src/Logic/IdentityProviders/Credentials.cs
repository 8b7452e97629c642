namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Either part may be null; a null password makes CredentialProvider ask the user.
/// </summary>
public class Credentials
{
    public string? Username { get; init; }

    public string? Password { get; init; }
}
