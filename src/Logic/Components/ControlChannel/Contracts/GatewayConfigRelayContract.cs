/*
 * JSON form of the relay gateways a gateway pushes to the client.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

using System.Text.Json.Serialization;

public class GatewayConfigRelayContract
{
    [JsonPropertyName("gateways")]
    public List<RelayGatewayContract> Gateways { get; set; }
}
