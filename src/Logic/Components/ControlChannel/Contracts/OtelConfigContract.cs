namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class OtelConfigContract
{
    public string? CollectorIpv4 { get; set; }

    public string? CollectorIpv6 { get; set; }

    public int CollectorPort { get; set; }
}
