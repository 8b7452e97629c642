/*
 * The relay gateways a gateway pushed; the contract's list is kept as given, not copied.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

using Shared.Client.Logic.Components.ControlChannel.Contracts;

public class GatewayConfigRelay
{
    public GatewayConfigRelay(List<RelayGatewayContract> gateways)
    {
        Gateways = gateways;
    }

    public List<RelayGatewayContract> Gateways { get; }
}
