/*
 * Adapts a ProxyVpnDevice to the driver interfaces. CreateAsync builds the device against
 * localhost with fixed arguments. The private constructor forwards the device's site-status and
 * control-channel events to this driver's events. ConnectAsync must run before
 * SynchronizeSiteConfigAsync will deploy anything, and it sets OutOfSync so the first sync deploys
 * even a repeated config. Deploying turns the site config into JSON and passes it to the device
 * with the client and CA certificates. Closing, disposing and undeploying all clear the stored
 * config and log out of the device.
 */
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Shared.Vpn;
using Log = Shared.Debug.Log;

namespace Shared.Proxy;

public class ProxyVpnDriver : IVpnDriver, IAsyncDisposable, IVpnDriverControlChannelCommunication
{
    /// <summary>
    /// Backing field for Connected. The setter raises OnConnectionChanged on every assignment, even
    /// when the value does not change.
    /// </summary>
    bool _connected;
    public event ErrorDelegate? OnError;
    public event SiteStatusChangedDelegate? OnSiteStatusChanged;
    public event ControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
    public event ControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;
    public event ConnectionChangedDelegate? OnConnectionChanged;
    public event NetworkIdleStatusDelegate? OnNetworkIdleStatus;
    /// <summary>
    /// True from ConnectAsync until a deployment finishes, so that an unchanged config is still
    /// pushed once after connecting.
    /// </summary>
    public bool OutOfSync { get; private set; }
    public bool Connected
    {
        get => _connected;
        private set
        {
            _connected = value;
            OnConnectionChanged?.Invoke(_connected);
        }
    }

    public string DriverName => "SDP_PROXY Driver";

    readonly ProxyVpnDevice _proxyVpnDevice;
    /// <summary>
    /// The config last handed to a deployment. It is null before the first deploy and after
    /// UnDeployAsync.
    /// </summary>
    SiteConfig? _siteConfig;

    /// <summary>
    /// Private so instances come only from CreateAsync; the device subscriptions are not removed
    /// anywhere in this class.
    /// </summary>
    ProxyVpnDriver(ProxyVpnDevice proxyVpnDevice)
    {
        _proxyVpnDevice = proxyVpnDevice;
        _proxyVpnDevice.OnSiteStatusChanged += NotifyOnSiteStatusChanged;
        _proxyVpnDevice.OnControlChannelMessageReceived += NotifyOnControlChannelMessageReceived;
        _proxyVpnDevice.OnControlChannelErrorReceived += NotifyOnControlChannelErrorReceived;
    }

    public static async Task<ProxyVpnDriver> CreateAsync(IProxyAutoConfig proxyAutoConfig)
    {
        var proxyVpnDevice = await ProxyVpnDevice.CreateAsync(proxyAutoConfig, "localhost", 3128, 3198, 10).ConfigureAwait(false);
        return new ProxyVpnDriver(proxyVpnDevice);
    }
    
    public Task ConnectAsync()
    {
        // Connecting is synchronous. OutOfSync is set before Connected so handlers of
        // OnConnectionChanged already see it as true.
        _proxyVpnDevice.Connect();
        OutOfSync = true;
        Connected = true;
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        Log.Info($"Disposing {nameof(ProxyVpnDriver)}");
        await CloseAsync().ConfigureAwait(false);
    }

    public Task CloseAsync()
    {
        return UnDeployAsync();
    }

    public Task UnDeployAsync()
    {
        // Raises OnConnectionChanged with false before the device logs out.
        Connected = false;
        OutOfSync = false;
        _siteConfig = null;
        _proxyVpnDevice.Logout(true);
        return Task.CompletedTask;
    }

    public async Task SynchronizeSiteConfigAsync(SiteConfig siteConfig)
    {
        // Ignored while disconnected and when the config equals the one last deployed.
        if (!Connected || (_siteConfig == siteConfig && !OutOfSync))
        {
            return;
        }
        // Stored before the await so the certificates below come from this same config.
        _siteConfig = siteConfig;
        Log.Debug($"Site Config received to deploy '{siteConfig}'");
        var vpnDeployment = SiteConfigToDeploy.ConvertToVpnDeployment(siteConfig);
        var vpnDeploymentJson = Serializer.ToJson(vpnDeployment);
        Log.Debug($"Deploying '{vpnDeploymentJson}'.");
        await _proxyVpnDevice.DeployAsync(vpnDeploymentJson, _siteConfig.ClientCertificateP12, _siteConfig.CaCert).ConfigureAwait(false);
        // Cleared only after the device finishes the deployment.
        OutOfSync = false;
    }

    public Task SetLogLevelAsync(LogLevel logLevel)
    {
        // Not supported
        return Task.CompletedTask;
    }

    public Task GatewayDisconnectedAsync(List<DisconnectedGateway> disconnectedSites)
    {
        // Not supported
        return Task.CompletedTask;
    }

    void NotifyOnSiteStatusChanged(Sites sites, string ip4, string ip6)
    {
        Log.Debug($"Notifying sites status change. {sites.Statuses?.ToArrayString()}");
        // Listeners get the full status first, even when Statuses is null.
        OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
        if (sites.Statuses == null)
        {
            return;
        }

        // Every site whose state is Disconnected is also reported as a control-channel error. For
        // example, two disconnected sites raise OnControlChannelErrorReceived twice, once per site
        // id.
        var disconnectedSites = sites.Statuses.Where(sitesStatus => sitesStatus.Value.SiteState == SiteState.Disconnected);
        foreach (var keyValuePair in disconnectedSites)
        {
            OnControlChannelErrorReceived?.Invoke(keyValuePair.Key);
        }
    }
    void NotifyOnControlChannelMessageReceived(string siteId, object message)
    {
        OnControlChannelMessageReceived?.Invoke(siteId, message);
    }

    void NotifyOnControlChannelErrorReceived(string siteId)
    {
        OnControlChannelErrorReceived?.Invoke(siteId);
    }
    
    public Task SendControlChannelMessageAsync(VpnDriverControlChannelMessageContract contract)
    {
        // The send happens synchronously, so the returned task is already complete.
        _proxyVpnDevice.SendToServer(contract);
        return Task.CompletedTask;
    }
}
