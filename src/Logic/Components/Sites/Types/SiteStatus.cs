namespace Shared.Client.Logic.Components.Sites.Types;

using Shared.Vpn;

public class SiteStatus
{
    public SiteState SiteState { get; set; }

    public string Status { get; set; }

    public string? Host { get; set; }

    public string? Ip { get; set; }

    public string? NatMode { get; set; }

    public VpnErrorCode VpnErrorCode { get; set; }
}
