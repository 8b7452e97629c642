namespace Shared.Client.Logic.Components.VpnDriver;

using System.Text.Json.Nodes;
using Shared.Base.Types;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Debug;
using Shared.Proxy;

/// <summary>
/// The VPN driver of a signed-in session: the proxy driver, started on the first tick, deploys the
/// site config of the site status provider (in the background, as connecting may take long) and
/// undeploys when there is none. Site statuses go to the provider, a site is an open control
/// channel while it is up, and control channel messages pass between driver and channels.
/// </summary>
public class VpnDriverLogic
{
    private readonly SiteStatusProvider _siteStatusProvider;
    private ProxyVpnDriver? _driver;
    private SiteConfig? _deployed;
    private Task _deployment = Task.CompletedTask;

    public VpnDriverLogic(SiteStatusProvider siteStatusProvider)
    {
        _siteStatusProvider = siteStatusProvider;
    }

    /// <summary>
    /// Working only while a background deployment runs; a finished or faulted one reads as Idle.
    /// </summary>
    public LogicStatus Status => _deployment.IsCompleted ? LogicStatus.Idle : LogicStatus.Working;

    public event NetworkIdleStatusDelegate? OnNetworkIdleStatus;

    public async Task ProcessAsync(Time currentTime)
    {
        // The driver is made and connected once, on the first call; handlers are attached before
        // ConnectAsync so events raised while connecting reach them.
        if (_driver == null)
        {
            _driver = await ProxyVpnDriver.CreateAsync(new NullProxyAutoConfig()).ConfigureAwait(false);
            _driver.OnSiteStatusChanged += HandleSiteStatusChanged;
            _driver.OnControlChannelMessageReceived += HandleControlChannelMessageReceived;
            _driver.OnControlChannelErrorReceived += _siteStatusProvider.NotifyVpndDisconnected;
            _driver.OnNetworkIdleStatus += secondsIdle => OnNetworkIdleStatus?.Invoke(secondsIdle);
            // From here on, channel sends go through this driver; DisposeAsync clears the sender
            // again.
            _siteStatusProvider.Communication.Sender = SendAsync;
            await _driver.ConnectAsync().ConfigureAwait(false);
        }

        // A failed deployment is logged once and forgotten, so the same config is deployed again
        // below.
        if (_deployment.IsFaulted)
        {
            Log.Error($"Deploying the sites failed: {_deployment.Exception?.GetBaseException().Message}");
            _deployed = null;
            _deployment = Task.CompletedTask;
        }

        var siteConfig = _siteStatusProvider.GetSiteConfig();
        // Nothing happens while the config equals the deployed one; a new config waits for a
        // running deployment, but undeploying (null) does not.
        if (siteConfig == _deployed || (siteConfig != null && !_deployment.IsCompleted))
        {
            return;
        }

        // Recorded before starting, so a config is started only once; a failure clears it above.
        _deployed = siteConfig;
        if (siteConfig == null)
        {
            Log.Info("No sites to deploy. Undeploying.");
            await _driver.UnDeployAsync().ConfigureAwait(false);
            // Reconnects after undeploying, so the driver stays connected with no sites.
            await _driver.ConnectAsync().ConfigureAwait(false);
            return;
        }

        // The background task captures this local rather than reading the field.
        var driver = _driver;
        _deployment = Task.Run(() => driver.SynchronizeSiteConfigAsync(siteConfig));
    }

    public Task LogExtraInfoAsync()
    {
        Log.Info($"{_driver?.DriverName ?? "No driver"}: deployed sites '{_deployed}', deploying: {!_deployment.IsCompleted}.");
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        _siteStatusProvider.Communication.Sender = null;
        if (_driver != null)
        {
            await _driver.DisposeAsync().ConfigureAwait(false);
        }
    }

    private void HandleSiteStatusChanged(Sites sites, string ip4, string ip6)
    {
        _siteStatusProvider.SetSites(sites);
        // A null status list opens no channel; a site's channel is open only while it is
        // Connected.
        foreach (var (name, status) in sites.Statuses ?? new())
        {
            _siteStatusProvider.Communication.SetOpen(name, status.SiteState == SiteState.Connected);
        }
    }

    private void HandleControlChannelMessageReceived(string siteId, object message) =>
        _siteStatusProvider.Communication.Deliver(siteId, message is JsonNode node ? node.ToJsonString() : message?.ToString() ?? "");

    private Task SendAsync(string siteId, string message) =>
        _driver!.SendControlChannelMessageAsync(new VpnDriverControlChannelMessageContract { SiteId = siteId, Message = JsonNode.Parse(message) });
}
