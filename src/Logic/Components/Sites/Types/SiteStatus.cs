namespace Shared.Client.Logic.Components.Sites.Types;

using Shared.Vpn;

/// <summary>
/// A site as the VPN device reports it. Status is the device's word ("down", "connected": tunnel
/// open, "up": the gateway is ready, "disconnected" after a logout); the state follows from it.
/// </summary>
public class SiteStatus
{
    public SiteState SiteState => Status switch
    {
        "up" => SiteState.Connected,
        "connected" => SiteState.Connecting,
        _ => SiteState.Disconnected,
    };

    public string Status { get; set; } = "down";

    public string? GatewayId { get; set; }

    public string? Host { get; set; }

    public string? Ip { get; set; }

    public string? NatMode { get; set; }

    public VpnErrorCode VpnErrorCode { get; set; }

    public override string ToString() => $"{Status} {Host} {Ip} {VpnErrorCode}";
}
