namespace Shared.Client.Logic.Components.Controller.Contracts;

using System.Text.Json.Serialization;

/// <summary>
/// A profile that a collective's profile configuration prescribes: its name and profile URL
/// (as a user would give it), and the failover group it belongs to.
/// </summary>
public class ProfileContract
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("grouping")]
    public string? Grouping { get; set; }
}
