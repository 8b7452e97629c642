/*
 * JSON body answering a password request: claim suffix, provider id, password, and SAML response,
 * ID token and signed data; every field is a nullable string.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

using System.Text.Json.Serialization;

public class EnterPasswordContract
{
    [JsonPropertyName("claimSuffix")]
    public string? ClaimSuffix { get; set; }

    [JsonPropertyName("samlResponse")]
    public string? SamlResponse { get; set; }

    [JsonPropertyName("idToken")]
    public string? IdToken { get; set; }

    [JsonPropertyName("signedData")]
    public string? SignedData { get; set; }

    [JsonPropertyName("password")]
    public string? Password { get; set; }

    [JsonPropertyName("providerId")]
    public string? ProviderId { get; set; }
}
