/*
 * One gateway endpoint of a site; ConvertToVpnDeployment fills identity, address, protocol and
 * weight, and leaves the health fields at their defaults.
 */
namespace Shared.Vpn;

public class VpnGateway
{
    public string Id { get; set; }

    public string Hostname { get; set; }

    public int Port { get; set; }

    public string? Protocol { get; set; }

    public int Weight { get; set; }

    public uint AppsTotal { get; set; }

    public uint AppsUnhealthy { get; set; }

    public DateTime AppsHealthTime { get; set; }

    public DateTime DeadAt { get; set; }
}
