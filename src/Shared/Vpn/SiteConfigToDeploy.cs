/*
 * Maps each configured site field by field onto a VpnSite, splitting each gateway address into
 * hostname and port and joining broker addresses into one comma-separated string, while DNS and
 * PAC settings pass through unchanged. In the other direction, one device report becomes a single
 * site-to-status pair with the status name lower-cased.
 */
namespace Shared.Vpn;

using Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// Turns the site configuration of a session into what the VPN device deploys, and a device's site
/// report into the site statuses the session reads.
/// </summary>
public static class SiteConfigToDeploy
{
    private const int DefaultGatewayPort = 443;

    /// <summary>
    /// A gateway address is "host" or "host:port" (port 443 when missing); brokers are joined with
    /// commas.
    /// </summary>
    public static VpnDeployment ConvertToVpnDeployment(SiteConfig siteConfig) => new()
    {
        Sites = siteConfig.Sites.Select(site => new VpnSite
        {
            Name = site.Name,
            Ip4 = site.Ipv4,
            Ip6 = site.Ipv6,
            Routes = site.Routes,
            ExcludedRoutes = site.ExcludedRoutes,
            Gateways = site.Gateways?.Select(gateway =>
            {
                // "gw:8443" gives host "gw" and port 8443. A port is read only when there is
                // exactly one colon, so an address with several colons such as "fe80::1" keeps
                // port 443, and so does a leading colon (separator 0); a non-numeric port makes
                // int.Parse throw.
                var separator = gateway.Address.LastIndexOf(':');
                var hasPort = separator > 0 && gateway.Address.IndexOf(':') == separator;
                return new VpnGateway
                {
                    Id = gateway.Id,
                    Hostname = hasPort ? gateway.Address[..separator] : gateway.Address,
                    Port = hasPort ? int.Parse(gateway.Address[(separator + 1)..]) : DefaultGatewayPort,
                    Protocol = gateway.Protocol,
                    Weight = gateway.Weight,
                };
            }).ToList(),
            SpaConfigWithMode = site.SpaConfigWithMode,
            EntitlementBasedRouting = site.EntitlementBasedRouting,
            ConnectionBrokers = string.Join(",", site.ConnectionBrokers.Select(broker => broker.Address)),
        }).ToList(),
        DnsServers = siteConfig.DnsServers,
        SearchDomains = siteConfig.SearchDomains,
        ProxyAutoConfigUrl = siteConfig.ProxyAutoConfigUrl,
        ProxyAutoConfigUrlPersist = siteConfig.ProxyAutoConfigUrlPersist,
    };

    /// <summary>
    /// Yields exactly one pair keyed by site; for example, VpnSiteStatus.Up becomes "up".
    /// </summary>
    public static IEnumerable<KeyValuePair<string, SiteStatus>> ConvertToSiteStatus(string site, string? gatewayId, string? gatewayHost, string? gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode, string? natMode)
    {
        yield return new(site, new SiteStatus
        {
            Status = status.ToString().ToLowerInvariant(),
            GatewayId = gatewayId,
            Host = gatewayHost,
            Ip = gatewayIp,
            NatMode = natMode,
            VpnErrorCode = vpnErrorCode,
        });
    }
}
