/*
 * A relay gateway offered to the client: its name, its host name and a weight; a missing weight
 * reads as zero.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

using System.Text.Json.Serialization;

public class RelayGatewayContract
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("hostname")]
    public string? Hostname { get; set; }

    [JsonPropertyName("weight")]
    public int Weight { get; set; }
}
