namespace Shared.Client.Tokens.Contracts;

using System.Text.Json.Serialization;
using Shared.Client.Tokens;

public class AuthTokenContract
{
    [JsonPropertyName("claimsToken")]
    public string ClaimsToken { get; set; }

    [JsonPropertyName("untrustedClaimsToken")]
    public string? UntrustedClaimsToken { get; set; }
}
