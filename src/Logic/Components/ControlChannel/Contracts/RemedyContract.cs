/*
 * A remedy the gateway sends: the message to show and its action identifier, the claim suffix and
 * provider it relates to, and its internal and display names.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

using System.Text.Json.Serialization;

public class RemedyContract
{
    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("actionIdentifier")]
    public string? ActionIdentifier { get; set; }

    [JsonPropertyName("claimSuffix")]
    public string? ClaimSuffix { get; set; }

    [JsonPropertyName("providerId")]
    public Guid ProviderId { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("displayName")]
    public string? DisplayName { get; set; }
}
