namespace Shared.Client.Tokens;

using Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// The site an entitlement token is for: its gateways, connection brokers and routes.
/// </summary>
public class SiteInfo
{
    public string Id { get; set; }

    public string Name { get; set; }

    public string? Description { get; set; }

    public int ApiVersion { get; set; }

    public List<GatewayInfo>? Gateways { get; set; }

    public List<ConnectionBrokerInfo> ConnectionBrokers { get; set; } = new();

    public List<string> Routes { get; set; } = new();

    public List<string> ExcludedRoutes { get; set; } = new();

    public bool EntitlementBasedRouting { get; set; }

    public string? SpaKey { get; set; }

    public string? SpaKeyName { get; set; }

    public OtelCollectorEndpoint OtelCollector { get; set; } = new();
}
