using System;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Shared.Debug;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Utility.Json;
using Shared.Vpn;
using Shared.Extensions;

namespace Shared.Proxy
{
    // ProxyVpnDevice is a VPN driver only virtual device exporting some VPN
    // driver messages from its existing VPN connections directly inside sdpproxy.
    // It does not create new VPN connections to vpn gateways, but uses already existing connections
    // to forward vpn messages from those connections using the sdpproxy vpn protocol for this type of connections.

    public class ProxyVpnDevice : IVpnDevice
    {

        // Callback handler for control messages received
        // This handler is shared by all ProxyVpnSites.
        // The param data passed is a pointer to the GCHandle that holds the ProxyVpnSite object pointer.
        private static readonly SdpProxyWrapper.VpnCtrlCallback vpnCtrlCallback = VpnProxySiteHandlerControlPacket;

        // Callback handler for control connection close.
        // This handler is shared by all ProxyVpnSites.
        // The param data passed is a pointer to the GCHandle that holds this ProxyVPNSite object pointer.
        private static readonly SdpProxyWrapper.VpnCloseCallback vpnCloseCallback = VpnProxySiteClose;

        // Callback handler for logging.
        // This handler is shared by all ProxyVpnDevice instantions.
        private static readonly SdpProxyWrapper.ProxyLogCallback proxyLogCallback = ProxyLog;

        // Callback handler for errors.
        // This handler is shared by all ProxyVpnDevice instantions.
        private static readonly SdpProxyWrapper.ProxyErrorCallback proxyErrorCallback = ProxyError;

        // Callback handler for pac url updated.
        // This handler is shared by all ProxyVpnDevice instantions.
        private static readonly SdpProxyWrapper.ProxyPacCallback proxyPacCallback = ProxyPacUpdated;

        // Current Local OS Settings.
        // Forcing null assignment to supress nullable fields warnings.
        // Updating this fields before calling UpdateProxyAutoConfigAsync
        // but this function takes ownership of this fields.
        private static OsProxyConfig _currentOsProxyConfig = null;

        // Current PAC Url.
        private static string _currentPacUrl = string.Empty;

        // Disable Pac file updates to OS
        private static bool _proxyPacUpdateDisabled = false;

        private const string _debugName = "VPN Proxy Device";

        // the DNS policy rewriter will use this.
        // there is a requirement for the dns.server.(*) policy domain that no default DNS server is specified in the search domain,
        // but requires that there is at least one so that we may override lookups for other domains.
        // since it is unlikely that this server exist on the client system, we choose this one. it will not be used.
        private const string _dnsPolicyFallbackServer = "169.254.254.169";

        // Current Sites Activation State
        private readonly Sites _sites = new Sites();

        // Instance to redeploy sites on background thread
        private VpnDeployment? _vpnDeployment = null;

        // Vpn is redeploying
        private bool _redeploying = false;

        // Redeploy Lock
        private readonly object _redeployLock = new object();

        // Current PacScript
        private readonly string _currentPacScript = string.Empty;

        // PacScript to enforcement while connected
        private string _enforcePacScript = string.Empty;

        // Signal Keep Connect Sites
        private volatile bool _keepConnecting = true;

        // Active VPN Proxy Sites
        // Key: Site Name
        private readonly Dictionary<string, VpnProxySite> _vpnProxySites = new Dictionary<string, VpnProxySite>();

        // Site connect threads still running
        private int _connectingSites = 0;

        private readonly IntPtr _proxyPtr = IntPtr.Zero;

        // proxy loop thread
        private readonly Thread _sdpProxyThread;

        /// <summary>
        /// This is static because the static PAC callback uses it. Each new device replaces it, so
        /// callbacks write through the most recently created device's config.
        /// </summary>
        private static IProxyAutoConfig? _proxyAutoConfig = null;

        private string? _jsonDeployment = null;

        private string? _p12 = null;
        private string? _ca = null;
        private string? _ip4 = null;
        private string? _ip6 = null;

        private bool _proxyRunning = false;

        // Current SiteStatus to forward
        public event OnProxySiteStatusChangedDelegate? OnSiteStatusChanged;

        // Current ControlChannel Message to forward
        public event OnProxyControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;

        // Control channel error
        public event OnProxyControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;

        /// <summary>
        /// Use CreateAsync, which clears a stale PAC URL and reads the OS script before calling
        /// this constructor.
        /// </summary>
        private ProxyVpnDevice(IProxyAutoConfig? proxyAutoConfig,
                               OsProxyConfig currentOsProxyConfig,
                               string currentPacScript,
                               string listenHost,
                               ushort listenPort,
                               ushort listenPacScriptPort,
                               sbyte maxListenPorts)
        {
            // All settings are applied before the loop thread starts at the end of the
            // constructor. Both listeners use the same maxListenPorts.
            _proxyPtr = SdpProxyWrapper.sdp_proxy_new();
            // Default Listen Host
            SdpProxyWrapper.sdp_proxy_set_listen_host(_proxyPtr, listenHost);
            // Pac Script Listen Host. Use the same host as Proxy Server
            SdpProxyWrapper.sdp_proxy_set_pac_listen_host(_proxyPtr, listenHost);
            // Default Listen Port
            SdpProxyWrapper.sdp_proxy_set_listen_port_range(_proxyPtr, listenPort, maxListenPorts);
            // Pac Script Http Server Listen Port
            SdpProxyWrapper.sdp_proxy_set_pac_listen_port_range(_proxyPtr, listenPacScriptPort, maxListenPorts);
            // Logging Level
            SdpProxyWrapper.sdp_proxy_set_logcallback(_proxyPtr, proxyLogCallback, (int)Log.Level);
            // Error Callback
            SdpProxyWrapper.sdp_proxy_set_errorcallback(_proxyPtr, proxyErrorCallback, IntPtr.Zero);
            // Pac Updated Callback
            SdpProxyWrapper.sdp_proxy_set_paccallback(_proxyPtr, proxyPacCallback);

            _proxyRunning = false;
            _proxyAutoConfig = proxyAutoConfig;
            _currentOsProxyConfig = currentOsProxyConfig;
            _currentPacScript = currentPacScript;

            // Get the current Os Pac Script and bootstrap SdpProxy using it.
            SdpProxyWrapper.sdp_proxy_set_current_pac_script(_proxyPtr, _currentPacScript);

            // SdpProxy do not support multi proxy settings for manual proxy settings,
            // but point to a pac file generate by sdpproxy that will configure the upstreams proxies
            // on OS running sdpproxy.
            // if the OS only configure a single proxy server,
            // configure default proxy server in this case as well.
            if (_currentOsProxyConfig.HttpProxy.IsEnabled &&
                _currentOsProxyConfig.TotalProxies == 1)
            {
                Log.Info($"Setting default proxy to use: " +
                         $"{_currentOsProxyConfig.HttpProxy.Server}:" +
                         $"{_currentOsProxyConfig.HttpProxy.Port}");

                SdpProxyWrapper.sdp_proxy_set_default_proxy(
                    _proxyPtr,
                    _currentOsProxyConfig.HttpProxy.Server + ":" +
                    _currentOsProxyConfig.HttpProxy.Port
                );
            }

            // Apply current OS excluded hosts to SdpProxy
            if (!string.IsNullOrEmpty(_currentOsProxyConfig.ProxyOverride))
            {
                foreach (var noProxyHost in _currentOsProxyConfig.ProxyOverride.Split(';'))
                {
                    // "<local>" is a keyword, not a host pattern, so it is not passed on. Every
                    // other entry goes to the proxy as a regular expression.
                    if (noProxyHost != "<local>")
                    {
                        Log.Info($"Not using any proxy for hostnames or IPs matching: " +
                                 $"{noProxyHost}");

                        SdpProxyWrapper.sdp_proxy_add_noproxy_regexp(_proxyPtr, noProxyHost);
                    }
                }
            }

            // Redirect OS proxy settings to SdpProxy
            Log.Info("Running Evsatix Sdp Proxy");

            // This is a background thread, so the loop does not keep the process alive.
            _sdpProxyThread = new Thread(SdpProxyLoop) { IsBackground = true };
            _sdpProxyThread.Start();
        }

        public static async Task<ProxyVpnDevice> CreateAsync(IProxyAutoConfig? proxyAutoConfig = null,
                                                      string listenHost = "localhost",
                                                      ushort listenPort = 3128,
                                                      ushort listenPacScriptPort = 3198,
                                                      sbyte maxListenPorts = 10)
        {
            // Without a provider, NullProxyAutoConfig stands in.
            var resolvedProxyAutoConfig = proxyAutoConfig ?? new NullProxyAutoConfig();

            var currentOsProxyConfig = resolvedProxyAutoConfig.GetOsProxyConfig();

            // Restore previous OS PAC Url if valid and existing
            if (currentOsProxyConfig.AutoConfigUrl.StartsWith($"http://{listenHost}:") &&
                currentOsProxyConfig.AutoConfigUrl.Contains("/sdp_proxy_pac_"))
            {
                currentOsProxyConfig.AutoConfigUrl = "";
                currentOsProxyConfig.IsAutoConfigUrlEnabled = false;
                resolvedProxyAutoConfig.SetOsProxyConfig(currentOsProxyConfig);
            }

            // Get the current PAC content configured at the OS
            var currentPacScript = await currentOsProxyConfig.GetProxyAutoConfigScriptAsync().ConfigureAwait(false);

            return new ProxyVpnDevice(resolvedProxyAutoConfig, currentOsProxyConfig, currentPacScript, listenHost, listenPort, listenPacScriptPort, maxListenPorts);
        }

        ~ProxyVpnDevice()
        {
            // Stops the loop, waits for its thread and frees the native proxy, but only if the
            // loop is running.
            if (_proxyRunning && _proxyPtr != IntPtr.Zero)
            {
                Log.Info($"Stopping SdpProxy Loop Thread.");
                SdpProxyWrapper.sdp_proxy_stop(_proxyPtr);
                Log.Info($"Waiting for SdpProxy loop thread to stop.");
                _sdpProxyThread.Join();
                SdpProxyWrapper.sdp_proxy_free(_proxyPtr);
                Log.Info($"SdpProxy loop thread stopped.");
            }
        }

        public string? Ip6 => _ip6;
        public string? Ip4 => _ip4;

        public bool IsRedeploying => _redeploying;

        public void Connect()
        {
            // Do Nothing
        }

        /// <summary>
        /// param is a handle to the VpnProxySite, allocated in ConnectSiteAsync. The native buffer
        /// is copied into a managed array first, so the site never holds the native pointer.
        /// </summary>
        protected static void VpnProxySiteHandlerControlPacket(long id, IntPtr buf, int len, IntPtr param)
        {
            GCHandle hdl = GCHandle.FromIntPtr(param);

            var site = (VpnProxySite?)hdl.Target;
            Log.Debug($"Vpn Control Packet Received on site: '{site?.Name}' ControlPacketLen: {len}");

            var packet = new byte[len];
            Marshal.Copy(buf, packet, 0, len);

            // Send data to the site control channel
            site?.HandleControlPacket(packet, len, true);
        }

        /// <summary>
        /// Here param is a handle to the device, not to the site, and the site is found by its
        /// native id. Close events during a redeploy, or for ids not found in _vpnProxySites, are
        /// ignored. After Logout, ReconnectSite itself returns because _keepConnecting is false.
        /// </summary>
        protected static void VpnProxySiteClose(long id, IntPtr param)
        {
            if (param != IntPtr.Zero)
            {
                GCHandle hdl = GCHandle.FromIntPtr(param);
                var proxyVpnDevice = (ProxyVpnDevice?)hdl.Target;
                var vpnProxySite = proxyVpnDevice?.GetProxySiteByVpnId(id);
                if (!(proxyVpnDevice?.IsRedeploying ?? false) && vpnProxySite != null)
                {
                    Log.Info($"Vpn Site '{vpnProxySite.Name}' closed. Reconnecting.");
                    proxyVpnDevice?.SetSiteStatus(vpnProxySite.Name, "", "", "", VpnSiteStatus.Down, VpnErrorCode.None);
                    proxyVpnDevice?.ReconnectSite(vpnProxySite);
                }
            }
        }

        protected static void ProxyError(string message, IntPtr param)
        {
            // Raise Error
            Log.Error(_debugName.CreateCallerLog($"Error: {message}"));
        }

        protected static void ProxyLog(string? message, int level)
        {
            switch ((LogLevel)level)
            {
                case LogLevel.Debug:
                    Log.Debug(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Dump:
                    Log.Dump(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Error:
                    Log.Error(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Fatal:
                    Log.Fatal(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Info:
                    Log.Info(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Trace:
                    Log.Trace(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Warn:
                    Log.Warn(_debugName.CreateCallerLog(message ?? ""));
                    break;
                default:
                    Log.Warn(_debugName.CreateCallerLog($"Invalid Log Level. Message: {message}"));
                    break;
            }
        }

        /// <summary>
        /// Called from the native proxy. The URL is stored even when updates are disabled, so that
        /// RedeployAsync can apply it once the DNS policy is in place. The OS config written holds
        /// only the PAC URL fields.
        /// </summary>
        protected static void ProxyPacUpdated(string pacurl)
        {
            if (!string.IsNullOrEmpty(pacurl))
            {
                _currentPacUrl = pacurl;

                if (!_proxyPacUpdateDisabled)
                {
                    Log.Info($"Updating per-user proxy settings to PAC Url: {pacurl}");

                    var currentOsProxyConfig = new OsProxyConfig
                    {
                        AutoConfigUrl = pacurl,
                        IsAutoConfigUrlEnabled = true,
                    };

                    _proxyAutoConfig?.SetOsProxyConfig(currentOsProxyConfig);
                }
            }
        }

        public VpnProxySite? GetProxySiteByVpnId(long id)
        {
            lock (_vpnProxySites)
            {
                foreach (var site in _vpnProxySites)
                {
                    if (site.Value.ProxySiteId == id)
                    {
                        return site.Value;
                    }
                }
            }
            return null;
        }

        public bool WritePacket(byte[] pkt, int len)
        {
            // Packets are not forwarded here, and the call always reports success.
            Log.Info("WritePacket: Do Nothing");

            return true;
        }

        /// <summary>
        /// Does nothing without a deployment. One call may update several status keys through
        /// ConvertToSiteStatus. The event is raised while _sites is locked, so handlers run under
        /// that lock.
        /// </summary>
        public void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode, string? natMode = null)
        {
            if (_vpnDeployment == null)
            {
                return;
            }

            if (site == null)
            {
                Log.Warn("SetSiteStatus called with null site; skipping.");
                return;
            }

            Log.Info($"Update Site Status '{site}' - Status: {status}");

            lock (_sites)
            {
                foreach (var item in SiteConfigToDeploy.ConvertToSiteStatus(site, gatewayId, gatewayHost, gatewayIp, status, vpnErrorCode, natMode))
                {
                    var siteKey = item.Key;
                    var siteStatus = item.Value;
                    if (_sites.Statuses is not { } statuses)
                    {
                        continue;
                    }

                    statuses[siteKey] = siteStatus;
                }

                OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
            }
        }

        public async Task DeployAsync(string deploymentJson, string p12, string ca)
        {
            if (deploymentJson == null || p12 == null || ca == null)
            {
                Log.Warn($"Got bad deployment {deploymentJson} * {ca}");
                return;
            }

            // Same JSON and credentials as the current deployment means there is nothing to do. If
            // parsing fails, _vpnDeployment becomes null and RedeployAsync only logs.
            if (_vpnDeployment != null &&
                deploymentJson == _jsonDeployment &&
                p12 == _p12 &&
                ca == _ca)
            {
                return;
            }

            var vpnDeployment = Serializer.ToObject<VpnDeployment>(deploymentJson);

            // A parsed deployment that Equals the current one is skipped as well, without storing
            // the new strings.
            if (vpnDeployment != null && vpnDeployment.Equals(_vpnDeployment))
            {
                return;
            }

            lock (_redeployLock)
            {
                // While this is set, close callbacks do not reconnect sites and Restart returns at
                // once.
                _redeploying = true;
            }

            try
            {
                _p12 = p12;
                _ca = ca;
                _jsonDeployment = deploymentJson;
                _vpnDeployment = vpnDeployment;
                await RedeployAsync().ConfigureAwait(false);
            }
            finally
            {
                lock (_redeployLock)
                {
                    _redeploying = false;
                }
            }
        }

        /// <summary>
        /// Send a ControlChannel message to the site
        /// </summary>
        public void SendToServer(VpnDriverControlChannelMessageContract contract)
        {
            // Try to mask sensitive information for attempts like OIDC/SAML authentication
            // Unstrict replace to handle both Json & Web friendly json encoder with encoded symbols
            var clonedJson = Regex.Replace(Serializer.ToJson(contract), @"""(claimsToken|entitlementToken|untrustedClaimsToken)""[^""]*""[^""]*""", @"""$1"":""*""");
            // The token mask applies only to the logged copy, and the message sent is serialized
            // again from the contract. "claimsToken":"abc" is logged as "claimsToken":"*". The
            // error event is raised also when there is no deployment or no site ID.
            bool sendWasSuccessful = false;

            if (_vpnDeployment?.Sites == null)
            {
                Log.Info("SendToServer: no active deployment. Cannot send message.");
            }
            else if (contract.SiteId == null)
            {
                Log.Info("SendToServer called with null contract site ID. Cannot send message.");
            }
            else
            {
                lock (_vpnProxySites)
                {
                    // A site that has not connected yet is not registered; the error event follows.
                    if (_vpnProxySites.TryGetValue(contract.SiteId, out var site))
                    {
                        Log.Debug($"SendToServer / {site.Name} : {clonedJson}");
                        sendWasSuccessful = site.SendTo(Serializer.ToJson(contract.Message));
                    }
                }
            }

            if (!sendWasSuccessful)
            {
                OnControlChannelErrorReceived?.Invoke(contract.SiteId);
            }
        }

        /// <summary>
        /// Receive a message on this specific site
        /// this call passively keeps track of the ControlChannel state used to render UI
        /// </summary>
        public void SendTo(string site, string msg)
        {
            // This is the inbound path: msg is parsed as JSON and raised with the site name.
            Log.Debug($"SendTo reply {msg}");

            var incomingJsonMessage = Serializer.ToObject<JsonNode>(msg);
            OnControlChannelMessageReceived?.Invoke(site, incomingJsonMessage);
        }

        /// <summary>
        /// Restart the connection with all sites without turning off proxy.
        /// </summary>
        public void Restart()
        {
            Log.Info("Restarting connection with all sites");

            // A Restart while a deploy or restart is running is dropped. The work runs on its own
            // thread so that the calling control-channel thread is not held up.
            lock (_redeployLock)
            {
                if (_redeploying)
                {
                    return;
                }

                _redeploying = true;
            }

            // move redeploy to background and avoid returning control channel driver thread
            Thread restartThread = new Thread(() =>
            {
                try
                {
                    // With undeploy false Logout changes nothing. The reset in RedeployAsync drops
                    // the old gateways, and newSites false keeps the current site statuses.
                    Logout(undeploy: false);
                    Thread.Sleep(1000);
                    // Reconnect to the sites without resetting sdpproxy
                    RedeployAsync(newSites: false)
                    .ConfigureAwait(false)
                    .GetAwaiter()
                    .GetResult();
                }
                finally
                {
                    lock (_redeployLock)
                    {
                        _redeploying = false;
                    }
                }
            });
            restartThread.Start();
        }

        /// <summary>
        /// Logout or abort a running deploy.
        /// The Restart logic uses Logout with the undeploy false to manage
        /// refresh on same vpn gateway configurations.
        /// </summary>
        public void Logout(bool undeploy = true)
        {
            Log.Info($"Logout undeploy={undeploy}");

            // _keepConnecting is cleared first so that connect loops, retry sleeps and
            // ReconnectSite stop before the gateways are removed. With undeploy false, or with no
            // deployment, only the log lines run.
            if (undeploy &&
                _vpnDeployment is { } vpnDeployment)
            {
                _keepConnecting = false;
                _vpnDeployment = null;
                _p12 = null;
                _ca = null;
                _jsonDeployment = null;
                _ip4 = null;
                _ip6 = null;

                if (vpnDeployment.Sites != null)
                {
                    lock (vpnDeployment.Sites)
                    {
                        Log.Debug("Sites Logout");
                        foreach (var site in vpnDeployment.Sites ?? new List<VpnSite>())
                        {
                            if (site.Name == null)
                            {
                                Log.Warn("Cannot unregister site with null name; skipping.");
                                continue;
                            }

                            if (_vpnProxySites.TryGetValue(site.Name, out var proxysite))
                            {
                                Log.Info($"Unregistering site '{site.Name}' from SdpProxy");
                                // The gateway is removed from the proxy before the site logs out
                                // and closes its tunnel, with the same 500 ms pause as in
                                // ReconnectSite.
                                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, proxysite.ProxySiteId);
                                Thread.Sleep(500);
                                proxysite.Logout();
                                proxysite.CloseTunnel(true);
                            }
                        }
                    }
                }

                MarkAllSitesDown();

                lock (_sites)
                {
                    _sites.Statuses?.Clear();
                    _vpnProxySites.Clear();
                }

                // A policy PAC URL marked to persist stays in the OS after logout. Otherwise the
                // OS config captured at CreateAsync is written back.
                if (vpnDeployment != null && vpnDeployment.ProxyAutoConfigUrlPersist &&
                    !string.IsNullOrEmpty(vpnDeployment.ProxyAutoConfigUrl))
                {
                    Log.Info($"Leaving policy enforced settings to Proxy Auto Config Url: '{vpnDeployment.ProxyAutoConfigUrl}'");

                    var currentOsProxyConfig = new OsProxyConfig
                    {
                        IsAutoConfigUrlEnabled = true,
                        AutoConfigUrl = vpnDeployment.ProxyAutoConfigUrl!,
                    };

                    _proxyAutoConfig?.SetOsProxyConfig(currentOsProxyConfig);
                }
                else
                {
                    Log.Info("Restoring OS Proxy Settings.");

                    _proxyAutoConfig?.SetOsProxyConfig(_currentOsProxyConfig);
                }
            }
            Log.Info($"Logout finished");
        }

        private void MarkAllSitesDown()
        {
            lock (_sites)
            {
                // Statuses are kept but reset to "disconnected" with no host, IP or NAT mode, so
                // the event reports them before Logout clears the dictionary.
                foreach (var item in _sites.Statuses ?? new Dictionary<string, SiteStatus>())
                {
                    var currentStatus = item.Value;
                    currentStatus.Host = null;
                    currentStatus.Ip = null;
                    currentStatus.NatMode = null;
                    currentStatus.Status = "disconnected";
                    currentStatus.VpnErrorCode = VpnErrorCode.None;
                }
                OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
            }
        }

        private async Task RedeployAsync(bool newSites = true)
        {
            if (_vpnDeployment == null)
            {
                Log.Warn("Deploy nothing");
                return;
            }

            lock (_sites)
            {
                if (newSites)
                {
                    // With newSites true, every named site starts with a fresh SiteStatus.
                    // Otherwise the existing statuses are kept.
                    _sites.Statuses?.Clear();

                    foreach (var site in _vpnDeployment.Sites ?? new())
                    {
                        if (site.Name == null)
                        {
                            Log.Warn("Cannot redeploy site with null name. Skipping.");
                            continue;
                        }

                        if (_sites.Statuses != null)
                        {
                            _sites.Statuses[site.Name] = new SiteStatus();
                        }
                    }
                }
            }

            Log.Info($"Deploying {_vpnDeployment.Sites?.Count} sites");

            string? ip4;
            string? ip6;
            ip4 = ip6 = null;

            _keepConnecting = true;

            // Old gateways are reset in the proxy only when some site was registered. The new
            // VpnProxySite objects created below register fresh ids.
            lock (_vpnProxySites)
            {
                if (_vpnProxySites.Count > 0)
                {
                    SdpProxyWrapper.sdp_proxy_reset(_proxyPtr);
                    _vpnProxySites.Clear();
                }
            }

            // create & initialize all Vpn sites
            foreach (var site in _vpnDeployment?.Sites ?? new List<VpnSite>())
            {
                // The first site that has an address of each family provides _ip4 and _ip6.
                if (ip4 == null) ip4 = site.Ip4;
                if (ip6 == null) ip6 = site.Ip6;

                Log.Info($"Site '{site.Name}' Dynamic routes: {site.EntitlementBasedRouting}");

                var vpnProxySite = new VpnProxySite(site, this);

                // server connection loop thread
                ReconnectSite(vpnProxySite);

                _ip4 = ip4;
                _ip6 = ip6;
            }

            Log.Info($"Allocated IPv4: {_ip4} IPv6: {_ip6}");

            // block proxy pac updates until dns policy has been run if any.
            ProxyVpnDevice._proxyPacUpdateDisabled = true;

            // wait until proxy has added gateway
            bool isEmpty = true;
            // Polls every 500 ms until ConnectSiteAsync has registered at least one site, or no
            // site is still connecting (none deployed, all gave up, or Logout stopped them). PAC
            // URL updates to the OS stay blocked until after the DNS policy is set.
            do
            {
                lock (_vpnProxySites)
                    isEmpty = _vpnProxySites.Count == 0;

                Thread.Sleep(500);
            }
            while (isEmpty && Volatile.Read(ref _connectingSites) > 0);

            // attempt to enforce the dns restrictions for all clients in the default network namespace
            bool foundDomain = false;
            bool defaultDomain = false;
            var forwardDnsServers = new List<string>();
            var forwardDnsDomains = new List<string>();

            // split dnsserver prefixed values out into dns.server policy.
            foreach (var dnsServer in _vpnDeployment?.DnsServers ?? new List<string>())
            {
                // Only entries without ':' are used, so IPv6 servers in DnsServers are ignored.
                // None are used unless an IPv4 address was allocated.
                if (dnsServer.IndexOf(':') == -1 && _ip4 != null)
                {
                    SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dnsServer);
                    forwardDnsServers.Add(dnsServer);

                    Log.Info($"Default DNS Server: {dnsServer}");
                }
            }
            // process the search domains with possible dns.server and nxdomain prefix prepended
            foreach (var dnsDomain in _vpnDeployment?.SearchDomains ?? new List<string>())
            {
                string dns_server = string.Empty;
                string dns_domain = dnsDomain;

                if (dnsDomain.StartsWith("dns.server."))
                {
                    foundDomain = true;
                    int domainpart = "dns.server.".Length;
                    if (dnsDomain.IndexOf(':', domainpart) == -1)
                    {
                        int pos = domainpart;
                        for (int count = 0; count < 4 &&
                            (pos = dnsDomain.IndexOf('.', pos + 1)) != -1; count++)
                        {
                        }

                        if (pos != -1)
                        {
                            dns_domain = dnsDomain.Substring(pos + 1);
                            dns_server = dnsDomain.Substring(domainpart, pos - domainpart);
                            forwardDnsDomains.Add(dnsDomain);
                        }
                        else
                        {
                            dns_domain = string.Empty;
                            Log.Warn($"Invalid DNS Search Domain: {dnsDomain}");
                        }
                    }
                    else
                    {
                        // A ':' after the prefix marks an IPv6 server, which has no dots, so the
                        // split is at the first dot: "dns.server.fd00::53.corp" gives server
                        // "fd00::53" and domain "corp".
                        int pos = dnsDomain.IndexOf('.', domainpart);
                        if (pos != -1)
                        {
                            dns_domain = dnsDomain.Substring(pos + 1);
                            dns_server = dnsDomain.Substring(domainpart, pos - domainpart);
                            forwardDnsDomains.Add(dnsDomain);
                        }
                        else
                        {
                            dns_domain = string.Empty;
                            Log.Warn($"Invalid DNS Search Domain: {dnsDomain}");
                        }
                    }
                }
                if (dns_domain != string.Empty)
                {
                    // check if .default is specified
                    if (dns_domain == "default" && dns_server != string.Empty)
                    {
                        Log.Info("Found special DNS domain .default");
                        Log.Info($"Default DNS Server: {dns_server}");
                        SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dns_server);
                        forwardDnsServers.Add(dns_server);
                    }
                    // check blackholing of nxdomain
                    else if (dns_domain == "nxdomain" && dns_server != string.Empty)
                    {
                        Log.Info("Skipping special DNS domain .nxdomain");
                    }
                    else
                    {
                        defaultDomain = true;
                        SdpProxyWrapper.sdp_proxy_add_dns_search_domain(_proxyPtr, dns_domain);
                        if (dns_server != string.Empty)
                        {
                            Log.Info($"DNS Server {dns_server} will be used for Domain: {dns_domain}");
                        }
                        else
                        {
                            Log.Info($"DNS Domain {dns_domain} added");
                        }
                    }
                }
            }
            // If a search domain was added but no default server was collected, and an IPv4
            // address was allocated, the fallback server is added, as the note on
            // _dnsPolicyFallbackServer requires. The single & evaluates both sides but gives the
            // same result as &&.
            if ((forwardDnsServers.Count == 0) & defaultDomain && _ip4 != null)
            {
                Log.Info($"No default DNS Server configured. Using fallback DNS Server: {_dnsPolicyFallbackServer}");
                SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, _dnsPolicyFallbackServer);
                forwardDnsServers.Add(_dnsPolicyFallbackServer);
            }
            // enforcing dns restrictions; configure policy dns rewriter.
            string dnsServers = string.Join(",", forwardDnsServers);
            string dnsDomains = string.Join(",", forwardDnsDomains);
            // The rewriter is set up only if some entry had the "dns.server." prefix, even one
            // logged as invalid. Plain search domains alone never set it up.
            if (foundDomain)
            {
                SdpProxyWrapper.sdp_proxy_setup_dns_rewriter(_proxyPtr, dnsServers, dnsDomains);
            }

            // Re-enables OS PAC updates and replays the URL that ProxyPacUpdated stored while they
            // were blocked. An empty stored URL changes nothing.
            _proxyPacUpdateDisabled = false;
            ProxyVpnDevice.ProxyPacUpdated(_currentPacUrl);

            // Enforcing Pac script
            if (!string.IsNullOrEmpty(_vpnDeployment?.ProxyAutoConfigUrl))
            {
                Log.Info($"Using Proxy Auto Config URL from policy: {_vpnDeployment.ProxyAutoConfigUrl}");

                var tempConfig = new OsProxyConfig
                {
                    IsAutoConfigUrlEnabled = true,
                    AutoConfigUrl = _vpnDeployment.ProxyAutoConfigUrl!
                };

                var newPacScript = await tempConfig.GetProxyAutoConfigScriptAsync().ConfigureAwait(false);

                Log.Debug($"Pac File Content {newPacScript}");

                // The policy script is pushed to the proxy only when it differs from the last one
                // pushed. It is cleared when there is no policy URL, so a later policy URL is
                // pushed again.
                if (_enforcePacScript != newPacScript)
                {
                    SdpProxyWrapper.sdp_proxy_update_current_pac_script(_proxyPtr, newPacScript);

                    _enforcePacScript = newPacScript;
                }
            }
            else
            {
                _enforcePacScript = string.Empty;
            }
        }

        public void ReconnectSite(VpnProxySite site)
        {
            // After Logout no site reconnects.
            if (!_keepConnecting)
            {
                return;
            }

            // -1 means the site is not registered in the proxy. An active site is removed from the
            // proxy and its tunnel is closed before the new connect thread starts.
            if (site.ProxySiteId != -1)
            {
                // site already active. remove gateway and tun from sdpproxy.
                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
                Thread.Sleep(500);
                site.ProxySiteId = -1;
                site.CloseTunnel(true);
                Log.Info($"Reconnecting to Site: '{site.Name}'");
            }

            // Each site connects on its own background thread, and the caller returns after the 50
            // ms delay below.
            Interlocked.Increment(ref _connectingSites);
            new Thread(() =>
            {
                ConnectSiteAsync(site).ConfigureAwait(false).GetAwaiter().GetResult();
                Interlocked.Decrement(ref _connectingSites);
            })
            { IsBackground = true }.Start();

            // Insert short delay to handle connection to multi sites in the same gateway/vpn.
            // Certificate and deploymentInfo retrieved like this will also contain/match .
            // the complete set of all sites and would not have consistent site signatures
            // as for each instance used to redeploy one site.
            // making the signature validation fail on other sites deployed before next expected site.
            Thread.Sleep(50);
        }

        private async Task ConnectSiteAsync(VpnProxySite site)
        {
            if (site.Name == null)
            {
                Log.Warn($"Cannot connect to a site with a null name; skipping.");
                return;
            }

            if (_vpnDeployment == null)
            {
                Log.Info($"Deployment had been aborted. Aborting connection to site {site.Name}");
                return;
            }

            // Credentials are read into locals once, so a Logout that clears the fields does not
            // change the values used by later attempts.
            string? client_cert_encoded = _p12;
            string? cacert_encoded = _ca;
            if (client_cert_encoded == null || cacert_encoded == null)
            {
                Log.Info($"Credentials cleared. Aborting connection to site {site.Name}");
                return;
            }
            int certFailuresCount = 0;

            // Certificate-type errors are retried five times, 5 s apart, and the sixth marks the
            // site down with that error and stops. Any other error is retried every 2 s with no
            // limit. Clearing _keepConnecting ends every wait within about 100 ms.
            while (_keepConnecting)
            {
                // Creates and connect an instance of VpnSite
                var error = await site.ConnectAsync(client_cert_encoded, cacert_encoded).ConfigureAwait(false);
                if (error == VpnErrorCode.None)
                {
                    Log.Info($"Site '{site.Name}' connected. Registering in SdpProxy");
                    ///Now site has connected. Register this as a sdpproxy gateway and
                    ///hook site up with proxy protocol.
                    GCHandle gch = GCHandle.Alloc(site); // used to pass a pointer to this site to proxy callbacks.
                    // These handles keep the site and this device from being collected while the
                    // native proxy holds their pointers as callback context. The control callback
                    // gets the site handle and the close callback gets the device handle.
                    GCHandle pch = GCHandle.Alloc(this); // used to pass a pointer to this proxy device in session close context.

                    site.ProxySiteId = SdpProxyWrapper.sdp_proxy_add_gateway(_proxyPtr,
                                                                      site.Name ?? "",
                                                                      site.Ip4 ?? "",
                                                                      site.Ip6 ?? "",
                                                                      site.Tunnel,
                                                                      vpnCtrlCallback,
                                                                      GCHandle.ToIntPtr(gch),
                                                                      vpnCloseCallback,
                                                                      GCHandle.ToIntPtr(pch));
                    Log.Info($"Site '{site.Name}' registered in SdpProxy");

                    if (site.Name == null)
                    {
                        Log.Warn($"Cannot register site with null name in _vpnProxySites; skipping.");
                    }
                    else
                    {
                        lock (_vpnProxySites)
                        {
                            // This entry is what ends the wait loop in RedeployAsync, and it is
                            // what GetProxySiteByVpnId searches.
                            _vpnProxySites[site.Name] = site;
                        }
                    }

                    // Add site routes
                    // One or multiple sites pushing default route replace the (0.0.0.0/::/0) default route should behave as a welcometo vpn proxy.
                    Log.Info($"Registering routes for '{site.Name}'");
                    foreach (var route in site.Routes ?? new List<string>())
                    {
                        var ipRoute = route.Split('/');
                        if ((ipRoute[0].IndexOf(':') == -1 && site.Ip4 != null) ||
                        (ipRoute[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteRoute(site.ProxySiteId, route);

                            Log.Debug($"Site '{site.Name}' Static route: {route}");
                        }
                    }
                    foreach (var route in site.ExcludedRoutes)
                    {
                        var ipRoute = route.Split('/');
                        if ((ipRoute[0].IndexOf(':') == -1 && site.Ip4 != null) ||
                        (ipRoute[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteExcludedRoute(site.ProxySiteId, route);

                            Log.Debug($"Site '{site.Name}' Excluded route: {route}");
                        }
                    }
                    foreach (var route in site.DynamicRoutes)
                    {
                        var ipRoute = route.Split('/');

                        if ((ipRoute[0].IndexOf(':') == -1 && site.Ip4 != null) ||
                        (ipRoute[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteRoute(site.ProxySiteId, route);

                            Log.Debug($"Site '{site.Name}' Dynamic route: {route}");
                        }
                    }
                    break;
                }
                else if (error == VpnErrorCode.BadClientCertificate ||
                    error == VpnErrorCode.BadServerCertificate ||
                    error == VpnErrorCode.BadCACertificate ||
                    error == VpnErrorCode.ServerNameError ||
                    error == VpnErrorCode.CrlMissing ||
                    error == VpnErrorCode.CrlCertRevoked)
                {
                    certFailuresCount++;
                    if (certFailuresCount <= 5)
                    {
                        Log.Warn($"SSL Error ({error}) while connecting with site. Certificate errors can be caused by expired certificates, clock skew or network issues. Retrying connection. Attempt {certFailuresCount}/{5}");

                        if (!SleepWithCancellation(5000)) break;
                    }
                    else
                    {
                        Log.Warn($"Unrecoverable SSL Error while connecting with site. Aborting site connection");
                        SetSiteStatus(site.Name, null, null, null, VpnSiteStatus.Down, error);
                        break; // Abort connecting for this vpn
                    }
                }
                else
                {
                    if (!SleepWithCancellation(2000)) break;
                }
            }
        }

        public void AddSiteRoute(long siteId, string routeIp4)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var entry = (routeIp4).Split('/');
                Log.Debug($"Adding route {routeIp4} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_route(_proxyPtr, entry[0], entry[1], siteId);
            }
        }

        public void AddSiteExcludedRoute(long siteId, string routeIp4)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var entry = (routeIp4).Split('/');
                Log.Debug($"Adding Excluded route {routeIp4} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_excluded_route(_proxyPtr, entry[0], entry[1], siteId);
            }
        }

        public void RemoveSiteRoute(long siteId, string routeIp4)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var entry = (routeIp4).Split('/');
                Log.Debug($"Removing route {routeIp4} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_route(_proxyPtr, entry[0], entry[1], siteId);
            }
        }

        public void RemoveSiteExcludedRoute(long siteId, string routeIp4)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var entry = (routeIp4).Split('/');
                Log.Debug($"Removing Excluded route {routeIp4} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_excluded_route(_proxyPtr, entry[0], entry[1], siteId);
            }
        }

        private void SdpProxyLoop()
        {
            // Set on the proxy thread. It stays true while sdp_proxy_run blocks, and the finalizer
            // checks it. A nonzero result is logged as an error.
            _proxyRunning = true;
            // Blocking method to run proxyloop
            if (_proxyPtr != IntPtr.Zero)
            {
                int result = SdpProxyWrapper.sdp_proxy_run(_proxyPtr);

                if (result != 0)
                {
                    Log.Error("SdpProxy Aborted!");
                }
            }

            _proxyRunning = false;
        }

        /// <summary>
        /// Sleep for a specified duration but allow cancellation via _keepConnecting flag.
        /// Returns true if sleep completed normally, false if cancelled.
        /// </summary>
        private bool SleepWithCancellation(int milliseconds)
        {
            // Sleeps in 100 ms slices so that a cleared _keepConnecting is seen quickly: 5000 ms
            // is 50 slices. Returns false when cancelled, even if the full time had already
            // elapsed.
            const int sliceMs = 100; // Check cancellation every 100ms
            while (milliseconds > 0 && _keepConnecting)
            {
                int currentSleep = Math.Min(sliceMs, milliseconds);
                Thread.Sleep(currentSleep);
                milliseconds -= currentSleep;
            }
            return _keepConnecting;
        }
    }
}
