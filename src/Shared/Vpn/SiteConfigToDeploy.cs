namespace Shared.Vpn;

using Shared.Client.Logic.Components.Sites.Types;

public static class SiteConfigToDeploy
{
    public static VpnDeployment ConvertToVpnDeployment(SiteConfig siteConfig) => throw new NotImplementedException();

    public static IEnumerable<KeyValuePair<string, SiteStatus>> ConvertToSiteStatus(string site, string? gatewayId, string? gatewayHost, string? gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode, string? natMode) => throw new NotImplementedException();
}
