namespace Shared.Client.Logic.Components.ClientApps;

using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Model.Types;

public static class ClientAppParser
{
    /// <summary>
    /// The apps of a gateway's app update, by their ids.
    /// </summary>
    public static List<ClientApp> ParseSiteApps(string siteName, AppsContract appsContract) =>
        (appsContract.Apps ?? new()).Select(app => Parse(app.Key, siteName, app.Value)).ToList();

    /// <summary>
    /// The app shortcuts of the entitlements; an app's id is its entitlement's name and its own.
    /// </summary>
    public static List<ClientApp> ParseEntitlementApps(IEnumerable<SiteEntitlements?> siteEntitlements) =>
        siteEntitlements.OfType<SiteEntitlements>().SelectMany(site => site.Entitlements)
            .SelectMany(entitlement => entitlement.AppShortcuts.Select(app => Parse($"{entitlement.Name}/{app.Name}", null, app))).ToList();

    private static ClientApp Parse(string id, string? siteName, AppContract app) =>
        new() { Id = id, Name = app.Name ?? id, SiteName = siteName, Url = app.Url, Host = app.Host, Port = app.Port };
}
