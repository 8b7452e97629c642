/*
 * Where the telemetry collector listens: an IPv4 and an IPv6 address, either of which may be null,
 * and one port; a missing port reads as zero.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

using System.Text.Json.Serialization;

public class OtelConfigContract
{
    [JsonPropertyName("collectorIpv4")]
    public string? CollectorIpv4 { get; set; }

    [JsonPropertyName("collectorIpv6")]
    public string? CollectorIpv6 { get; set; }

    [JsonPropertyName("collectorPort")]
    public int CollectorPort { get; set; }
}
