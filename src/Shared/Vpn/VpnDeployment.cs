/*
 * Everything a VPN device deploys for a session: sites, DNS servers, search domains and the PAC
 * URL.
 */
namespace Shared.Vpn;

using Shared.Client.Logic.Components.Sites.Types;

public class VpnDeployment
{
    public List<VpnSite>? Sites { get; set; }

    public List<string>? DnsServers { get; set; }

    public List<string>? SearchDomains { get; set; }

    public string? ProxyAutoConfigUrl { get; set; }

    public bool ProxyAutoConfigUrlPersist { get; set; }
}
