namespace Shared.Client.Logic.Components.VpnDriver.Contracts;

using System.Text.Json.Serialization;

/// <summary>
/// SiteId names the site whose control channel carries the message; Message holds the parsed JSON.
/// </summary>
public class VpnDriverControlChannelMessageContract
{
    [JsonPropertyName("siteId")]
    public string? SiteId { get; set; }

    [JsonPropertyName("message")]
    public object? Message { get; set; }
}
