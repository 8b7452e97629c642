namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// A sign-in answer from the UI. With UseStoredCredentials the remembered credentials are used and
/// Username/Password are ignored. CryptoKey protects remembered credentials. A certificate sign-in
/// names the certificate (Thumbprint); a browser sign-in may switch the user and names the UI
/// instance that gets the link.
/// </summary>
public record LoginRequest(string? Username, string? Password, bool RememberMe, bool UseStoredCredentials, string? CryptoKey)
{
    public string? Thumbprint { get; init; }

    public bool SwitchUser { get; init; }

    public Guid? Instance { get; init; }
}
