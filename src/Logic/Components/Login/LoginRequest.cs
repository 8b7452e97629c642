namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// A sign-in answer from the UI. With UseStoredCredentials the remembered credentials are used and
/// Username/Password are ignored. CryptoKey protects remembered credentials.
/// </summary>
public record LoginRequest(string? Username, string? Password, bool RememberMe, bool UseStoredCredentials, string? CryptoKey);
