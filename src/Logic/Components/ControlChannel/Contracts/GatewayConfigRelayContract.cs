namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class GatewayConfigRelayContract
{
    public List<RelayGatewayContract> Gateways { get; set; }
}
