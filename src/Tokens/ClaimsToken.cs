namespace Shared.Client.Tokens;

/// <summary>
/// The controller's claims token (a JWT) and what its payload says.
/// </summary>
public class ClaimsToken
{
    public string Token { get; init; }

    public ClaimsTokenInfo Info { get; init; }
}
