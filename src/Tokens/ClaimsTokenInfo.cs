namespace Shared.Client.Tokens;

using System.Text.Json.Serialization;

public class ClaimsTokenInfo
{
    public string? TokenId { get; set; }

    public string? DistinguishedName { get; set; }

    public string? Username { get; set; }

    /// <summary>
    /// When the token expires, in seconds since 1970 (the JWT's exp); 0 when it does not say.
    /// </summary>
    [JsonPropertyName("exp")]
    public long ExpiresAt { get; set; }

    public override string ToString() => $"id: {TokenId}, user: {Username}, distinguished name: {DistinguishedName}";
}
