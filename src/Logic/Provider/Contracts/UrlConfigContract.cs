/*
 * The configuration fetched for a controller URL, read from JSON with five optional properties
 * matched by their camelCase names. A property absent from the JSON stays null.
 */
namespace Shared.Client.Logic.Provider.Contracts;

using System.Text.Json.Serialization;
using Shared.Client.Spa;

public class UrlConfigContract
{
    [JsonPropertyName("spa")]
    public SpaConfig? Spa { get; set; }

    [JsonPropertyName("identityProviderName")]
    public string? IdentityProviderName { get; set; }

    [JsonPropertyName("caFingerprint")]
    public string? CaFingerprint { get; set; }

    [JsonPropertyName("nextCaFingerprint")]
    public string? NextCaFingerprint { get; set; }

    [JsonPropertyName("profileName")]
    public string? ProfileName { get; set; }
}
