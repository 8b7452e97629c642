namespace Shared.Client.Logic.Components.ClientApps;

using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Model.Types;
using Shared.Client.Tokens;
using Shared.Debug;

/// <summary>
/// The client apps of a signed-in session: on each tick the apps of the entitlements and of the
/// gateways go to the session's <see cref="AppShortcutStore"/>, and the launches the UI asked for
/// run once their site is connected. A web app opens as a web link, a host app as a remote session;
/// an app that is gone or has neither fails, which raises the unsupported-shortcut prompt.
/// </summary>
public class ClientAppLogic : IDisposable
{
    private readonly ITokenProvider _tokenProvider;
    private readonly SitesLogic _sitesLogic;
    private readonly ActionCenter _actionCenter;
    private List<ClientApp> _entitlementApps = new();

    public ClientAppLogic(ITokenProvider tokenProvider, SitesLogic sitesLogic, ActionCenter actionCenter)
    {
        _tokenProvider = tokenProvider;
        _sitesLogic = sitesLogic;
        _actionCenter = actionCenter;
        _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdatedAsync;
    }

    public async Task ProcessAsync()
    {
        var store = _actionCenter.AppShortcutStore;
        store.Apps = _entitlementApps.Concat(_sitesLogic.ClientApps).ToList();
        foreach (var (id, app, instance) in store.TakeLaunches(IsReady))
        {
            await LaunchAsync(id, app, instance).ConfigureAwait(false);
        }
    }

    public void ParseEntitlementToken(List<SiteEntitlements> siteEntitlements) =>
        _entitlementApps = ClientAppParser.ParseEntitlementApps(siteEntitlements);

    public void Dispose()
    {
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdatedAsync;
        _actionCenter.AppShortcutStore.Cancel(null);
        _actionCenter.AppShortcutStore.Apps = new();
    }

    private bool IsReady(ClientApp app) =>
        app.SiteName == null || _sitesLogic.GetSites()?.Find(site => site.Name == app.SiteName)?.Status == "Connected";

    private async Task LaunchAsync(string id, ClientApp? app, Guid? instance)
    {
        var isWeb = Uri.TryCreate(app?.Url, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https";
        Log.Info($"Launching app '{id}'.");
        if (isWeb)
        {
            _actionCenter.SendWeblink(app!.Url!);
        }
        else if (app?.Host != null)
        {
            _actionCenter.SendRemoteSession(new RemoteSessionLaunchInfo { Name = app.Name, Host = app.Host, Port = app.Port }, instance);
        }
        else
        {
            Log.Warn($"App '{id}' cannot be launched.");
        }

        await _actionCenter.AppShortcutLaunchedAsync(app?.Url ?? app?.Host ?? id, app?.Name ?? id, isWeb || app?.Host != null).ConfigureAwait(false);
    }

    private Task HandleEntitlementTokensUpdatedAsync(AuthorizationData authorizationData)
    {
        ParseEntitlementToken(authorizationData.SiteEntitlements ?? new());
        return Task.CompletedTask;
    }
}
