namespace Shared.Client.Logic.Components.Sites.Types;

using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Spa;

public class SiteDefinition
{
    public SiteDefinition(string name, string ipv4, string ipv6, List<Gateway>? gateways, List<ConnectionBroker> connectionBrokers, bool entitlementBasedRouting, List<string> routes, List<string> excludedRoutes, SpaConfigWithMode spaConfigWithMode)
    {
    }

    public string Name { get; set; }

    public string? Description { get; set; }

    public int EntitlementCount { get; set; }
}
