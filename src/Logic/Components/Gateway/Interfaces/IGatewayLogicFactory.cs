/*
 * Creates the logic for one gateway of a site, and may return null when none is made.
 */
namespace Shared.Client.Logic.Components.Gateway.Interfaces;

using Shared.Client.Logic.Components.ClientApps;

public interface IGatewayLogicFactory
{
    IGatewayLogic? CreateGatewayLogic(string siteId, string gatewayName, string debugName, ClientAppSource clientAppSource);
}
