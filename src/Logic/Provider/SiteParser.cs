/*
 * Builds a SiteDefinition from an entitlement token. It copies the site name, routes, excluded
 * routes and allocated IPv4 and IPv6 addresses, converts gateway and connection broker entries,
 * and passes the SPA configuration through. Gateways or brokers missing a name or host are dropped
 * with a warning, and the rest of the site is still built.
 */
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider;

public static class SiteParser
{
    public static SiteDefinition CreateSite(EntitlementToken entitlementToken, Spa.SpaConfigWithMode spaConfigWithMode)
    {
        String name = entitlementToken.SiteInfo.Name;
        List<String> routes = entitlementToken.SiteInfo.Routes;
        List<String> excludedRoutes = entitlementToken.SiteInfo.ExcludedRoutes;
        String ipv4 = entitlementToken.TokenInfo.AllocatedIpv4;
        String ipv6 = entitlementToken.TokenInfo.AllocatedIpv6;

        // If the token has no gateway list, the null-conditional makes gateways null rather than
        // empty, and that null goes into the SiteDefinition.
        List<Gateway> gateways = entitlementToken.SiteInfo.Gateways?
            .Where(gatewayInfo =>
            {
                Boolean hasNameAndHost = gatewayInfo.Name != null && gatewayInfo.Host != null;

                if (!hasNameAndHost)
                {
                    Debug.Log.Warn($"Dropping gateway with missing name or host from site '{entitlementToken.SiteInfo.Name}'.");
                }

                return hasNameAndHost;
            })
            .Select(gatewayInfo => new Gateway(gatewayInfo.Name, gatewayInfo.Host, gatewayInfo.VpnProtocol.ToString().ToLower(), gatewayInfo.Weight))
            .ToList();

        // Brokers pass the same name-and-host filter as gateways, and only their name and host are
        // kept.
        List<ConnectionBroker> connectionBrokers = entitlementToken.SiteInfo.ConnectionBrokers
            .Where(brokerInfo =>
            {
                Boolean hasNameAndHost = brokerInfo.Name != null && brokerInfo.Host != null;
                if (!hasNameAndHost)
                {
                    Debug.Log.Warn($"Dropping connection broker with missing name or host from site '{entitlementToken.SiteInfo.Name}'.");
                }

                return hasNameAndHost;
            })
            .Select(broker => new ConnectionBroker(broker.Name, broker.Host))
            .ToList();

        Boolean entitlementBasedRouting = entitlementToken.SiteInfo.EntitlementBasedRouting;
        return new SiteDefinition(name, ipv4, ipv6, gateways, connectionBrokers, entitlementBasedRouting, routes, excludedRoutes, spaConfigWithMode);
    }
}
