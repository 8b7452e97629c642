namespace Shared.Client.Tokens.Contracts;

using Shared.Client.Tokens;

public class AuthTokenContract
{
    public string ClaimsToken { get; set; }

    public string? UntrustedClaimsToken { get; set; }
}
