/*
 * Holds one entitled site as the client connects to it. The constructor fixes its addresses,
 * gateways, connection brokers, routes and SPA setting. Description, EntitlementCount and Status
 * stay settable afterwards. The sites logic builds each one from an entitlement token and then
 * writes its Status.
 */
namespace Shared.Client.Logic.Components.Sites.Types;

using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Spa;

/// <summary>
/// One entitled site as the client connects to it.
/// </summary>
public class SiteDefinition
{
    public SiteDefinition(string name, string ipv4, string ipv6, List<Gateway>? gateways, List<ConnectionBroker> connectionBrokers, bool entitlementBasedRouting, List<string> routes, List<string> excludedRoutes, SpaConfigWithMode spaConfigWithMode)
    {
        Name = name;
        Ipv4 = ipv4;
        Ipv6 = ipv6;
        Gateways = gateways;
        ConnectionBrokers = connectionBrokers;
        EntitlementBasedRouting = entitlementBasedRouting;
        Routes = routes;
        ExcludedRoutes = excludedRoutes;
        SpaConfigWithMode = spaConfigWithMode;
    }

    public string Name { get; }

    public string Ipv4 { get; }

    public string Ipv6 { get; }

    /// <summary>
    /// Of the lists, only the gateways may be null.
    /// </summary>
    public List<Gateway>? Gateways { get; }

    public List<ConnectionBroker> ConnectionBrokers { get; }

    public bool EntitlementBasedRouting { get; }

    public List<string> Routes { get; }

    public List<string> ExcludedRoutes { get; }

    public SpaConfigWithMode SpaConfigWithMode { get; }

    /// <summary>
    /// Unlike the constructor's values, this and the two properties below can change after
    /// construction.
    /// </summary>
    public string? Description { get; set; }

    public int EntitlementCount { get; set; }

    /// <summary>
    /// Connected, Connecting or Disconnected, as the sites logic sees the site.
    /// </summary>
    public string? Status { get; set; }
}
