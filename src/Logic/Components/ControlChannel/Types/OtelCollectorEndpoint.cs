namespace Shared.Client.Logic.Components.ControlChannel.Types;

using System.Net;
using Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// Where the telemetry collector of a site listens. A site starts with an empty endpoint.
/// </summary>
public class OtelCollectorEndpoint
{
    public OtelCollectorEndpoint()
    {
    }

    public OtelCollectorEndpoint(OtelConfigContract contract)
    {
        Ipv4 = contract.CollectorIpv4;
        Ipv6 = contract.CollectorIpv6;
        Port = contract.CollectorPort;
    }

    public string? Ipv4 { get; private set; }

    public string? Ipv6 { get; private set; }

    public int Port { get; private set; }

    /// <summary>
    /// A port in range and at least one address that parses.
    /// </summary>
    public bool IsValid => Port is > 0 and <= IPEndPoint.MaxPort && (IPAddress.TryParse(Ipv4, out _) || IPAddress.TryParse(Ipv6, out _));

    /// <summary>
    /// Takes over the given endpoint; false when it is the same as this one.
    /// </summary>
    public bool IsUpdated(OtelCollectorEndpoint endpoint)
    {
        if (endpoint.Ipv4 == Ipv4 && endpoint.Ipv6 == Ipv6 && endpoint.Port == Port)
        {
            return false;
        }

        Ipv4 = endpoint.Ipv4;
        Ipv6 = endpoint.Ipv6;
        Port = endpoint.Port;
        return true;
    }

    public override string ToString() => $"{Ipv4}/{Ipv6}:{Port}";
}
