/*
 * Runs one profile's session as a state machine and owns the helper logics that exist while the
 * user is signed in. `CreateAsync` starts the session in `LoggingInState`. `Logout` only queues a
 * `DisconnectingState`, which each `ProcessAsync` call applies before running the current state.
 * `PrepareStateAsync` builds the login logic or the signed-in helpers (site status, device
 * network, VPN driver, user actions, sites, client apps, controller) when a state is entered, and
 * `DiscardStateAsync` releases them in stages. Events from the token provider, controller APIs,
 * device network and update logic feed settings, sites and failover decisions into
 * `StatusProvider`, which pushes the current state to the UI.
 */
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Threading;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Client.Logic.Factory;
using Shared.Client.App;
using Shared.Client.Logic.Components.Login;
using Shared.Client.App.Configuration;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using Shared.Extensions;
using Shared.Base.Types;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Utility.Json;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Resources;
using Shared.Telemetry;
using ApiVersionIncompatibleException = Shared.Client.Logic.Exceptions.ApiVersionIncompatibleException;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Represents the logic part of a Session
/// </summary>
public class SessionLogic : IStateLogic, ISessionLogic
{
    /// <summary>
    /// Backing field for `ClientSettings`. It stays null until the first entitlement update
    /// supplies authorization data, so every reader checks for null.
    /// </summary>
    private ControllerDefinedClientSettings _clientSettings;

    private string _helpUrl;
    private readonly StatusProvider _statusProvider;
    private readonly ITokenProvider _tokenProvider;
    private readonly DeviceClaimsHandler _deviceClaimsHandler;
    private readonly LoginLogicFactory _loginLogicFactory;
    private readonly ConnectedLogicFactory _connectedLogicFactory;
    private readonly IVersionUpdateLogic _versionUpdateLogic;
    private readonly ICertificateProvider _certificateProvider;
    private readonly Client.App.Interfaces.ISettingsManager _settingsManager;
    private readonly Client.App.Interfaces.ISecureStorage _secureStorage;
    private readonly Client.App.Interfaces.IPlatformTools _platformTools;
    private readonly ClientType _clientType;
    private readonly ControllerLoginApi _controllerLoginApi;
    private readonly ControllerApi _controllerApi;
    /// <summary>
    /// Shared with the login, site status, user action and controller logics. While no user-action
    /// logic exists, its `Consumables` list holds the consumables that are waiting to be handled.
    /// </summary>
    private readonly LoginData _loginData;
    private readonly SessionTelemetryScope _sessionTelemetry;
    /// <summary>
    /// These helpers, from here down to `_clientAppLogic`, are created only in `PrepareStateAsync`
    /// for `LoggedInState`, so they are null while logging in and after they are discarded.
    /// </summary>
    private VpnDriverLogic _vpnDriverLogic;
    private ControllerLogic _controllerLogic;
    private LoginLogic _loginLogic;
    private UserActionLifeCycleLogic _userActionLifeCycleLogic;
    private SitesLogic _sitesLogic;
    private SiteStatusProvider _siteStatusProvider;
    private IDeviceNetworkLogic _deviceNetworkLogic;
    private ClientAppLogic _clientAppLogic;
    /// <summary>
    /// Handed to the login logic on the next logging-in pass and then cleared, so a sign-out
    /// message is shown only once.
    /// </summary>
    private ErrorMessage _logoutErrorMessage;
    /// <summary>
    /// Set by `Logout`. It decides whether `ProcessDisconnectingAsync` wipes stored credentials,
    /// and it is also passed to the login logic.
    /// </summary>
    private bool _removeCredentialsOnLogout;
    /// <summary>
    /// Set first thing in `DisposeAsync`. It is read only to stop an auto-update from starting
    /// while the session is shutting down.
    /// </summary>
    private bool _disposing;
    /// <summary>
    /// Starts as `SessionIdleState` and is replaced only by `UpdateInternalStateAsync`, and only
    /// when the current state accepts the transition.
    /// </summary>
    private SessionLogicState _internalState;
    /// <summary>
    /// Filled by `Logout` and applied at the start of the next `ProcessAsync`. A second `Logout`
    /// before that call overwrites the first one's state, although both calls set the credential
    /// flag and message fields.
    /// </summary>
    private SessionLogicState _queuedState;

    /// <summary>
    /// Reads from the current state object, so its value changes whenever the state is swapped, and
    /// `Resume` writes it directly.
    /// </summary>
    public ConnectionStatus ConnectionStatus => _internalState.ConnectionStatus;

    public IActionCenter ActionCenter { get; }

    public SessionDetailsHandler SessionDetailsHandler { get; }

    /// <summary>
    /// False whenever there is no site status provider, so a session outside the signed-in phase
    /// never counts as suspended.
    /// </summary>
    public bool IsSuspended => _siteStatusProvider?.Suspended ?? false;

    /// <summary>
    /// The profile this logic belongs to
    /// </summary>
    public Profile Profile { get; }

    /// <summary>
    /// The latest time the session was unavailable.
    /// </summary>
    public DateTimeOffset UnavailableAt { get; set; }

    /// <summary>
    /// The identifier for the current retry attempt.
    /// </summary>
    public Guid? RetryGuid { get; set; }

    /// <summary>
    /// Each assignment pushes the full current state to the UI, even when the new value equals the
    /// old one.
    /// </summary>
    public ControllerDefinedClientSettings ClientSettings
    {
        get => _clientSettings;
        private set
        {
            Log.Debug("New client settings from controller.");
            _clientSettings = value;

            _statusProvider.SendCurrentState();
        }
    }

    public string HelpUrl
    {
        get => _helpUrl;
        private set
        {
            _helpUrl = value;
            _statusProvider.SendCurrentState();
        }
    }

    /// <summary>
    /// Recomputed on every read. It returns null, with a warning, when the CA certificate or the
    /// controller host is missing. Otherwise it pairs the certificate's lowercase SHA-256
    /// thumbprint with the controller host name.
    /// </summary>
    private ConfiguringCollectiveIdentifier ConfiguringCollectiveIdentifier
    {
        get
        {
            if (_certificateProvider.CaCertificate == null)
            {
                Log.Warn("Certificate is null. Cannot create configuring collective identifier.");
                return null;
            }

            if (_loginData.ControllerUrl.Url?.Host == null)
            {
                Log.Warn("Login data controller URL is invalid or null. Cannot create configuring collective identifier.");
                return null;
            }

            return new ConfiguringCollectiveIdentifier(_certificateProvider.CaCertificate.GetSha256ThumbprintLower(),
                _loginData.ControllerUrl.Url.Host);
        }
    }

    /// <summary>
    /// Logic status
    /// </summary>
    public LogicStatus Status => _vpnDriverLogic?.Status == LogicStatus.Working || _sitesLogic?.Status == LogicStatus.Working
        ? LogicStatus.Working
        : LogicStatus.Idle;

    /// <summary>
    /// Creates a new session logic instance
    /// </summary>
    /// <param name="actionCenter">
    /// The action center.
    /// </param>
    /// <param name="profile">
    /// The profile entity.
    /// </param>
    /// <param name="tokenProvider">
    /// The token provider.
    /// </param>
    /// <param name="deviceClaimsHandler">
    /// The device claims handler.
    /// </param>
    /// <param name="loginLogicFactory">
    /// The login logic factory.
    /// </param>
    /// <param name="connectedLogicFactory">
    /// The connectivity logic factory.
    /// </param>
    /// <param name="appConfig">
    /// The app configuration.
    /// </param>
    /// <param name="versionUpdateLogic">
    /// The version update logic.
    /// </param>
    /// <param name="statusProvider">
    /// The status provider.
    /// </param>
    /// <param name="sessionDetailsHandler">
    /// The session details handler.
    /// </param>
    /// <param name="certificateProvider">
    /// The certificate Provider
    /// </param>
    /// <param name="clientType"> app client type </param>
    /// <param name="controllerApi"> Controller Api </param>
    /// <param name="controllerLoginApi"> Controller Login Api </param>
    /// <param name="sessionTelemetry">The session telemetry instance.</param>
    public static async Task<SessionLogic> CreateAsync(ActionCenter actionCenter,
        Profile profile,
        ITokenProvider tokenProvider,
        DeviceClaimsHandler deviceClaimsHandler,
        LoginLogicFactory loginLogicFactory,
        ConnectedLogicFactory connectedLogicFactory,
        AppConfiguration appConfig,
        IVersionUpdateLogic versionUpdateLogic,
        StatusProvider statusProvider,
        SessionDetailsHandler sessionDetailsHandler,
        ICertificateProvider certificateProvider,
        ClientType clientType,
        ControllerApi controllerApi,
        ControllerLoginApi controllerLoginApi,
        SessionTelemetryScope sessionTelemetry)
    {
        // Construction takes two steps because a constructor cannot await. The move from the idle
        // state to `LoggingInState` runs here, before the caller receives the instance.
        var instance = new SessionLogic(actionCenter, profile, tokenProvider, deviceClaimsHandler, loginLogicFactory, connectedLogicFactory, appConfig, versionUpdateLogic, statusProvider, sessionDetailsHandler, certificateProvider, clientType, controllerApi, controllerLoginApi, sessionTelemetry);
        await instance.UpdateInternalStateAsync(new LoggingInState(instance));
        return instance;
    }

    // Networking activity lock and time
    private readonly object _networkActivityLock = new();
    /// <summary>
    /// Written by the driver's idle callback and at sign-in, and read by the idle-timeout check;
    /// every access goes through `_networkActivityLock`.
    /// </summary>
    private DateTimeOffset _lastNetworkActivity = DateTimeOffset.UtcNow;

    private SessionLogic(ActionCenter actionCenter,
        Profile profile,
        ITokenProvider tokenProvider,
        DeviceClaimsHandler deviceClaimsHandler,
        LoginLogicFactory loginLogicFactory,
        ConnectedLogicFactory connectedLogicFactory,
        AppConfiguration appConfig,
        IVersionUpdateLogic versionUpdateLogic,
        StatusProvider statusProvider,
        SessionDetailsHandler sessionDetailsHandler,
        ICertificateProvider certificateProvider,
        ClientType clientType,
        ControllerApi controllerApi,
        ControllerLoginApi controllerLoginApi,
        SessionTelemetryScope sessionTelemetry)
    {
        ActionCenter = actionCenter;
        // The idle state is set before anything else, so `ConnectionStatus` has a state to read
        // from as soon as the object exists.
        _internalState = new SessionIdleState(this);
        Profile = profile;
        _tokenProvider = tokenProvider;
        _deviceClaimsHandler = deviceClaimsHandler;
        _loginLogicFactory = loginLogicFactory;
        _connectedLogicFactory = connectedLogicFactory;
        _versionUpdateLogic = versionUpdateLogic;
        _statusProvider = statusProvider;
        _certificateProvider = certificateProvider;
        _settingsManager = appConfig.SettingsManager;
        _secureStorage = appConfig.SecureStorage;
        _platformTools = appConfig.PlatformTools;
        SessionDetailsHandler = sessionDetailsHandler;
        _clientType = clientType;
        _controllerApi = controllerApi;
        _controllerLoginApi = controllerLoginApi;
        _sessionTelemetry = sessionTelemetry;

        // These checks run after the fields are assigned but before any event subscription. A
        // failed construction therefore leaves no handlers attached to the shared providers.
        ArgumentNullException.ThrowIfNull(profile.ControllerUrl, nameof(profile.ControllerUrl));
        ArgumentNullException.ThrowIfNull(profile.IdentityProvider, nameof(profile.IdentityProvider));

        _loginData = new LoginData
        {
            ControllerUrl = profile.ControllerUrl,
            IdentityProvider = profile.IdentityProvider
        };
        // A delegate rather than a copied value, so the login logic always sees the current
        // pin-caching app setting.
        _loginData.PinCaching = () => _statusProvider.AppSettings.PinCaching;

        // Every subscription in this block is undone in `DisposeAsync`. Adding one here without
        // its matching removal would keep this instance alive through the publisher.
        ActionCenter.OnAppShortcutLaunchedAsync += HandleAppShortcutLaunchedAsync;
        ActionCenter.OnMessageOfTheDayConfirmed += _settingsManager.AddOrUpdateConfirmedMessageOfTheDay;

        tokenProvider.OnClaimsTokenUpdated += SessionDetailsHandler.OnNewClaimsToken;
        tokenProvider.OnClaimsTokenExpired += SessionDetailsHandler.OnClaimsTokenExpired;
        tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokenUpdatedAsync;
        SessionDetailsHandler.OnSessionDetailsUpdated += HandleSessionDetailsUpdated;
        SessionDetailsHandler.OnSitesUnreachableUpdated += HandleSiteUnreachableUpdated;

        _controllerApi.OnForceProfileSettingsAsync += HandleForceProfileSettingsAsync;
        _controllerLoginApi.OnCollectiveFailoverTriggeredAsync += HandleOnCollectiveFailoverTriggeredAsync;
        _versionUpdateLogic.UpdateStateChangedAsync += HandleUpdateStateChangedAsync;

        _deviceClaimsHandler.DeviceClaimsNeedUpdate += HandleDeviceClaimsNeedUpdate;
    }

    /// <summary>
    /// Dispose logic instance
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Unsubscribes first so that no event handler runs against helpers that are in the middle
        // of being disposed. The helpers are then disposed whatever state the session is in.
        Log.Debug("Begin dispose");
        // Set before anything else, so an entitlement update that arrives mid-dispose skips the
        // auto-update trigger.
        _disposing = true;

        ActionCenter.OnAppShortcutLaunchedAsync -= HandleAppShortcutLaunchedAsync;
        ActionCenter.OnMessageOfTheDayConfirmed -= _settingsManager.AddOrUpdateConfirmedMessageOfTheDay;

        _tokenProvider.OnClaimsTokenUpdated -= SessionDetailsHandler.OnNewClaimsToken;
        _tokenProvider.OnClaimsTokenExpired -= SessionDetailsHandler.OnClaimsTokenExpired;
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokenUpdatedAsync;
        SessionDetailsHandler.OnSessionDetailsUpdated -= HandleSessionDetailsUpdated;
        SessionDetailsHandler.OnSitesUnreachableUpdated -= HandleSiteUnreachableUpdated;
        _versionUpdateLogic.UpdateStateChangedAsync -= HandleUpdateStateChangedAsync;

        _deviceClaimsHandler.DeviceClaimsNeedUpdate -= HandleDeviceClaimsNeedUpdate;

        _controllerApi.OnForceProfileSettingsAsync -= HandleForceProfileSettingsAsync;
        _controllerLoginApi.OnCollectiveFailoverTriggeredAsync -= HandleOnCollectiveFailoverTriggeredAsync;
        
        _logoutErrorMessage = null;

        // Each helper is checked for null, because which helpers exist depends on the phase the
        // session reached.
        if (_controllerLogic != null)
        {
            await _controllerLogic.DisposeAsync().ConfigureAwait(false);
        }

        if (_loginLogic != null)
        {
            await _loginLogic.DisposeAsync().ConfigureAwait(false);
        }

        if (_sitesLogic != null)
        {
            await _sitesLogic.DisposeAsync().ConfigureAwait(false);
        }

        // Still held when the session ends while logged in.
        if (_userActionLifeCycleLogic != null)
        {
            await _userActionLifeCycleLogic.DisposeAsync().ConfigureAwait(false);
        }

        _deviceNetworkLogic?.Dispose();
        _clientAppLogic?.Dispose();
        _siteStatusProvider?.Dispose();

        if (_vpnDriverLogic != null)
        {
            await _vpnDriverLogic.DisposeAsync().ConfigureAwait(false);
        }

        // The login API is disposed here unconditionally, after the helpers have been released.
        _controllerLoginApi.Dispose();

        await _sessionTelemetry.DisposeAsync();

        Log.Debug("Dispose finished");
    }

    /// <summary>
    /// Suspends the Session
    /// </summary>
    /// <param name="byPolicy">
    /// Whether or not to suspend due to policy. If it is due to policy, no auto-reconnect/ fallback can happen.
    /// </param>
    /// <returns> The task awaiting the suspend call </returns>
    public async Task SuspendAsync(bool byPolicy = false)
    {
        // A disconnected session has nothing to suspend, so this returns without touching the
        // sites or the driver.
        if (ConnectionStatus.IsDisconnected())
        {
            return;
        }

        if (_siteStatusProvider != null)
        {
            // Marking the provider suspended first makes `IsSuspended` true, which stops
            // `ProcessSubLogicAsync` from resynchronising sites during the suspension.
            _siteStatusProvider.Suspended = true;
        }

        SessionDetailsHandler.Suspend(byPolicy);

        var currentTime = Time.GetTimeInSecondsSinceStart();

        if (_sitesLogic != null)
        {
            // An empty site list with `suspendSites` set asks the sites logic to take every site
            // down; the same time value is then handed to the driver.
            await _sitesLogic.SynchronizeSitesAsync(new Client.Logic.Components.Sites.Types.Sites(), suspendSites: true, currentTime).ConfigureAwait(false);
        }

        // The driver runs after the sites have been synchronised against the empty list, and the
        // client apps run last, the same order as in `ProcessSubLogicAsync`.
        await ProcessVpnDriverAsync(currentTime).ConfigureAwait(false);

        if (_clientAppLogic != null)
        {
            await _clientAppLogic.ProcessAsync().ConfigureAwait(false);
        }
    }

    public void ResetAllSitesDownTimeStamp()
    {
        _sitesLogic?.ResetAllSitesDownTimeStamp();
    }

    /// <summary>
    /// Resume the Session
    /// </summary>
    public void Resume()
    {
        // The status is set to `Connecting` on the current state at once, even when the session is
        // not signed in and the early return below is taken.
        _internalState.ConnectionStatus = ConnectionStatus.Connecting;

        _controllerLogic?.ForceDeviceClaimUpdate(); // Force claims update to see if there are adjustments needed in device or user properties to get new entitlements, instead of waiting claim refresh timer
        SessionDetailsHandler.Resume();
        // Without a site status provider, which means the session is not signed in, there is no
        // site configuration to restore.
        if (_siteStatusProvider == null)
        {
            return;
        }

        _siteStatusProvider.Suspended = false;
        // Clears the suspension and then rebuilds the site configuration, so the next processing
        // tick can synchronise sites again.
        _siteStatusProvider.UpdateSiteConfig();
    }

    public void PortalBannerShown()
    {
        SessionDetailsHandler.OnPortalBannerShown();
    }

    public async Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration)
    {
        // The callback is wrapped as a consumable. It runs at once if user-action logic exists, or
        // waits in the login data until the session is signed in.
        await AddConsumableAsync(new ProfileConfigurationUpdateConsumable(applyProfileConfiguration));
    }

    /// <summary>
    /// Abort the LifeCycle of the ongoing UserAction according to the Type, if UserActionLifeCycleLogic is running
    /// </summary>
    /// <param name="type">
    /// The Consumable type to abort
    /// </param>
    public async Task AbortPendingUserActionsAsync(Type type)
    {
        // Does nothing outside the signed-in phase. Consumables waiting in
        // `_loginData.Consumables` are not removed by this call.
        if (_userActionLifeCycleLogic != null)
        {
            await _userActionLifeCycleLogic.RemoveRequestsAsync(type).ConfigureAwait(false);
        }
    }

    public ConnectedSitesStatus? GetConnectedSites()
    {
        return _sitesLogic?.GetConnectedSites();
    }

    /// <summary> Evaluate if we should logout profile when inactive </summary>
    public async Task EvaluateIdleTimeoutAsync(int userSecondsIdle, Time currentTime)
    {
        // Returns early when the session is disconnected and not suspended, when there is no
        // authentication data, or when the timeout is zero or negative. A suspended session can
        // still time out.
        if ((_internalState.ConnectionStatus.IsDisconnected() && !IsSuspended) || _tokenProvider.AuthenticationData == null || _tokenProvider.AuthenticationData.InactivityTimeoutMinutes <= 0)
        {
            return;
        }
        // Example: a 15-minute timeout becomes 900 seconds. A user idle for 901 seconds is signed
        // out, while 900 seconds is not enough.
        int timeoutSeconds = _tokenProvider.AuthenticationData.InactivityTimeoutMinutes * 60;
        if (userSecondsIdle > timeoutSeconds)
        {
            Log.Info($"Signing out profile {Profile.Name} after user being inactive for {userSecondsIdle} seconds.");
            await IdleTimeoutLogoutAsync(currentTime);
        }
        else if (_tokenProvider.AuthenticationData.NetworkInactivityTimeoutEnabled)
        {
            // check for network challenge
            double inactiveSeconds;
            lock (_networkActivityLock)
            {
                inactiveSeconds = (DateTimeOffset.UtcNow - _lastNetworkActivity).TotalSeconds;
            }
            if (inactiveSeconds > timeoutSeconds)
            {
                Log.Info($"Signing out profile {Profile.Name} after network traffic (to collective) being inactive " +
                    $"for {inactiveSeconds:F0} seconds.");
                await IdleTimeoutLogoutAsync(currentTime);
            }
        }
    }

    /// <summary> Logout the profile. </summary>
    /// <param name="removeCredentials">Should the login data be left when logging out.</param>
    /// <param name="errorMessage">The error message to display when the login screen is shown next.</param>
    public void Logout(bool removeCredentials, ErrorMessage errorMessage = null)
    {
        // Does not tear anything down itself. It records the options and queues
        // `DisconnectingState`, which takes effect on the next `ProcessAsync`.
        Log.Debug($"Logout request with '{removeCredentials}'");
        _removeCredentialsOnLogout = removeCredentials;
        _logoutErrorMessage = errorMessage;
        _queuedState = new DisconnectingState(this);
    }

    /// <summary> Check if controller is reachable </summary>
    /// <param name="cancellationToken"> Use cancellation token to cancel reachability check. </param>
    public async Task<bool?> IsControllerReachable(CancellationToken cancellationToken)
    {
        // Returns a tri-state result. True means the controller answered, false means it is
        // unavailable or the check was cancelled, and null means DNS is not responding, taken as a
        // local network problem.
        try
        {
            // The token only prevents the work from starting. A check that has already started
            // runs to completion, which is why cancellation is tested again afterwards.
            await Task.Run(async () =>
            {
                // Returning here ends the lambda without an exception, so the method continues to
                // its cancellation check and its final result.
                if (_loginData.IdentityProvider.Name == null)
                {
                    Log.Warn("Login data has null identity provider name. Skipping.");
                    return;
                }
                
                if (!_controllerLoginApi.IsControllerInitialized())
                {
                    await _controllerLoginApi.InitializeControllerAsync(_loginData.ControllerUrl, null, _loginData.IdentityProvider.Name).ConfigureAwait(false);
                }
                else
                {
                    /* ControllerLoginApi.InitializeControllerAsync also sets the collective version.
                     * Else case should only happen once during a session. */
                    await _controllerApi.FetchIdentityProviderByNameAsync(_loginData.IdentityProvider.Name).ConfigureAwait(false);
                }
            }, cancellationToken);
        }
        catch (Exception)
        {
            // Any exception lands here, including cancellation before the work started. A silent
            // DNS means the failure is treated as local and the profile is not marked unavailable.
            if (!await _controllerLoginApi.IsDnsResponsive())
            {
                Log.Info("Looks like a local network problem, will not try other profiles yet.");
                return null;
            }

            // Stamps the profile as unavailable and clears the controller API's state before
            // reporting false.
            UnavailableAt = DateTimeOffset.UtcNow;
            _controllerApi.CleanUp();
            return false;
        }

        // Cancellation noticed after the work finished still reports false, but it leaves
        // `UnavailableAt` unchanged.
        if (cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        return true;
    }
    
    /// <summary>
    /// Settings pushed by the controller are always passed on with force set to true, unlike the
    /// entitlement-update path, which only sometimes forces them.
    /// </summary>
    private async Task HandleForceProfileSettingsAsync(ProfileSettingsContract profileSettings)
    {
        await _statusProvider.NotifyOnProfileConfigurationsUpdatedAsync(profileSettings, ConfiguringCollectiveIdentifier, true).ConfigureAwait(false);
    }

    private bool HandleRefreshSelectedProfile()
    {
        // A null fallback status counts as "not fallback". Only a fallback session whose setup
        // logic wants a reconnect resets the group's unavailable times and reselects a profile.
        if ((_statusProvider.IsSessionFallback() ?? false) && _statusProvider.SetupLogic.ShouldTryReconnectOnTokenRenewal())
        {
            _statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
            _statusProvider.SetupLogic.RefreshSelectedProfile();
            return true;
        }

        return false;
    }

    private void UpdateAvailableSites()
    {
        // Null outside the signed-in phase. Otherwise each site gets its description and
        // entitlement count from its entitlement token.
        var sites = _sitesLogic?.GetSites();
        if (sites == null)
        {
            Log.Info("Sites logic sites list is null. Skipping.");
            return;
        }
        sites.ForEach(site =>
        {
            var entitlementToken = _tokenProvider.GetEntitlementToken(site.Name);
            // Sites without a token get a null description and a count of zero, so old values
            // never remain after an entitlement is removed.
            site.Description = entitlementToken != null ? entitlementToken.SiteInfo.Description : null;
            site.EntitlementCount = entitlementToken?.SiteEntitlements.TotalCount ?? 0;
        });

        SessionDetailsHandler.UpdateSites(sites);
    }

    /// <summary>
    /// Unlike the public overload, this runs at once. It drops the tokens and unpauses the platform
    /// tools, and it does not change the state or touch the stored credentials.
    /// </summary>
    private void Logout()
    {
        Log.Info("Logging out from gateways and cleaning up.");
        _tokenProvider.CleanUp();

        _platformTools.Pause = false;

        Log.Info("Logout done.");
    }

    /// <summary>
    /// Three independent removals: the client certificate, the saved credentials and the OIDC
    /// refresh token. A missing profile or identity-provider name is logged and skipped, not
    /// thrown, so the other removals still happen.
    /// </summary>
    private async Task ClearLoginSettingsAsync()
    {
        Log.Info("Removing VPN certificate.");
        await _certificateProvider.RemoveClientCertificateAsync(_loginData.ControllerUrl).ConfigureAwait(false);

        Log.Info("Removing credentials.");
        if (_settingsManager.Profile == null)
        {
            Log.Warn("Settings manager profile is null. Cannot remove credentials.");
        }
        else
        {
            await _secureStorage.RemoveCredentialsAsync(_settingsManager.Profile).ConfigureAwait(false);
        }

        Log.Info("Removing OIDC refresh token.");
        if (_loginData.IdentityProvider.Name == null)
        {
            Log.Warn("Identity provider name is null. Cannot remove credentials.");
        }
        else
        {
            await _secureStorage.RemoveOidcRefreshTokenAsync(_loginData.IdentityProvider.Name).ConfigureAwait(false);
        }
    }

    private void HandleDeviceClaimsNeedUpdate()
    {
        // If a device claim need updating. Dont trust entitlement tokens until they are updated as well
        _controllerLogic?.ForceDeviceClaimUpdate();
        // Marking the tokens expired makes them untrusted until they are renewed along with the
        // refreshed device claims.
        _tokenProvider.EntitlementTokensValidity = TokenValidity.Expired;
    }

    /// <summary>
    /// A suspension raised by the device network is passed on with `byPolicy` set to true.
    /// </summary>
    private async Task HandleNetworkSuspendAsync()
    {
        await SuspendAsync(true).ConfigureAwait(false);
    }

    private void HandleNetworkResume()
    {
        Resume();
    }

    /// <summary>
    /// Handles an IP address change, which can mean the device has moved to another network.
    /// </summary>
    private void HandleIpAddressChange()
    {
        _controllerLogic?.ResetRetryTimer(); // Retry connection to Controller as soon as possible.
        _controllerLogic?.ForceDeviceClaimUpdate(); // Update the device claims for newly gathered device information.

        /*EntitlementToken renewal will be forced in PostV3GatewayAsync() in CryptoApi, so
        no need to intentionally "Expire" the tokens here. Changed this to Expiring instead of
        Expired TokenValidity to avoid profile downtime due to the latency when a new device
        attempts to connect to the Collective for the first time after a switch has happened.*/
        _tokenProvider.EntitlementTokensValidity = TokenValidity.Expiring;

        // Clears the sites' recorded down times after the network change.
        ResetAllSitesDownTimeStamp();
    }

    /// <summary>
    /// Copies the update result into the shared update data and pushes the state. The work is
    /// synchronous, so it returns a completed task.
    /// </summary>
    private Task HandleUpdateStateChangedAsync(UpdateClientResult updateResult)
    {
        var updateClientData = _statusProvider.AppSettings.UpdateClientData;
        updateClientData.UpdateLink = updateResult.UpdateLink;
        updateClientData.IsUpgradableGnomeSoftware = updateResult.IsUpgradableGnomeSoftware;
        updateClientData.IsDownloading = updateResult.State == UpdateClientState.Downloading;
        updateClientData.HasError = updateResult.State == UpdateClientState.Error;

        _statusProvider.SendCurrentState();
        return Task.CompletedTask;
    }

    /// <summary> Add consumable to handle user interaction with the profile.
    /// If UserActionLifeCycleLogic is running then it will be consumed, otherwise it is added to _loginData.Consumables for when it is running again.
    /// </summary>
    private async Task AddConsumableAsync(IConsumable updateConsumable)
    {
        // The null check decides where the consumable goes: with no user-action logic it waits in
        // the login data, which `PrepareStateAsync` replays after sign-in.
        if (_userActionLifeCycleLogic == null)
        {
            _loginData.Consumables.Add(updateConsumable);
        }
        else
        {
            await _userActionLifeCycleLogic.ConsumeAsync(updateConsumable);
        }
    }

    private async Task HandleAppShortcutLaunchedAsync(string uri, string source, bool succeeded)
    {
        // Successful launches need no action. A failed launch is reported only while user-action
        // logic exists; one before sign-in is not queued.
        if (!succeeded && _userActionLifeCycleLogic != null)
        {
            await _userActionLifeCycleLogic.ConsumeAsync(new UnsupportedShortcutConsumable(source)).ConfigureAwait(false);
        }
    }

    /// <summary> Reacts to SessionDetailsUpdated event. Sends new session details to the ActionCenter. </summary>
    private void HandleSessionDetailsUpdated() => _statusProvider.SendCurrentState();

    private void HandleSiteUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
    {
        // Passed straight to the sites logic, or ignored when the session is not signed in.
        _sitesLogic?.NotifySitesUnreachableUpdated(fallbackSites, unreachableSites);
    }

    /// <summary> Update to know how long a profile is inactive. </summary>
    /// <param name="secondsIdle">Seconds the network is idle (no traffic to the active collective).</param>
    private void HandleNetworkIdleStatus(uint secondsIdle)
    {
        lock (_networkActivityLock)
        {
            // Turns the reported idle seconds back into a timestamp. For example, 120 idle seconds
            // stores "now minus 120 s", so later checks measure from when traffic actually
            // stopped.
            _lastNetworkActivity = DateTimeOffset.UtcNow - TimeSpan.FromSeconds(secondsIdle);
        }
    }

    private async Task IdleTimeoutLogoutAsync(Time currentTime)
    {
        // Credentials are kept only when the identity provider supports remember-me and it is on.
        // A provider without `IRememberMe` is treated as false, so its credentials are removed.
        var savedCredentials = (Profile.IdentityProvider as IRememberMe)?.RememberMe ?? false;
        Logout(!savedCredentials, new ErrorMessage(I18NHelper.Localize("Warning.SignOutAfterIdle")));
        if (IsSuspended)
        {
            // Session is suspended if local network is unavailable. If we sign out we must update state manually here
            await ProcessAsync(currentTime);
        }
    }

    /// <summary>
    /// Runs on every entitlement-token update. It forwards profile settings, refreshes the
    /// controller-defined settings and the help URL, updates site ids and session details, applies
    /// client policy toggles, and may start a client update.
    /// </summary>
    private async Task HandleEntitlementTokenUpdatedAsync(AuthorizationData authorizationData)
    {
        // Update state with network stack if we signal a change in busy site state but haven't done it in a while
        _deviceNetworkLogic?.ResetTimeout();

        // If the client type supports profile configurations received from the server then it will try to store configurations
        // locally if it is allowed by the controller. If not on disk, 'blueprint' configurations will also apply locally.
        if (_clientType != ClientType.Web && _clientType != ClientType.Connector && _clientType != ClientType.Sso)
        {
            var profileSettings = authorizationData?.ProfileSettings;
            // No need to notify again for the initial session setup, unless it is headless. For a headless client, this is the first notificaton to UC.
            var force = (profileSettings != null && profileSettings.Force) ||
                _clientType == ClientType.Headless;
            await _statusProvider.NotifyOnProfileConfigurationsUpdatedAsync(authorizationData?.ProfileSettings, ConfiguringCollectiveIdentifier, force);
        }
        else if (authorizationData?.ProfileSettings?.ControlledByAdmin == true)
        {
            Log.Info("Client type doesn't support profile configuration. Disregarding.");
        }

        // Read from the token provider rather than from the argument. Each setter pushes the
        // state, so the UI is notified twice here.
        ClientSettings = _tokenProvider.AuthorizationData?.ClientSettings;
        HelpUrl = _tokenProvider.AuthorizationData?.HelpUrl;
        // Converts the same controller settings into the UI settings kept by the settings manager;
        // a null `ClientSettings` is passed in as is.
        _settingsManager.UiControllerSettings = UiControllerSettingsContract.FromControllerSettings(ClientSettings);

        var nextTokens = authorizationData?.Tokens;
        // Site ids are only refreshed while signed in. `PrepareStateAsync` applies the tokens
        // itself when it creates the sites logic.
        if (nextTokens != null && _sitesLogic != null)
        {
            _sitesLogic.UpdateSiteUuids(nextTokens);
        }

        await SessionDetailsHandler.OnNewEntitlementTokensAsync(authorizationData).ConfigureAwait(false);

        // A service process skips these local policy changes. Each toggle is applied only when the
        // controller actually set it.
        if (_clientSettings != null && !_settingsManager.IsService)
        {
            // Update settings of the client
            // Backend values that are not set will be ignored.
            if (_clientSettings.KeepMeSignedIn == Toggle.Disabled)
            {
                // Remove stored credentials if controller turns off KMSI
                Log.Info("Keep me signed in is disabled by Policy. Deleting persisted credentials if there are any.");
                if (_settingsManager.Profile == null)
                {
                    Log.Warn("Settings manager profile is null. Cannot remove credentials.");
                }
                else
                {
                    await _secureStorage.RemoveCredentialsAsync(_settingsManager.Profile).ConfigureAwait(false);
                }
            }

            // `Invalid` marks a value the backend left unset, so the local auto-SAML and
            // auto-start settings stay as they are.
            if (_clientSettings.SamlAutoSignIn != Toggle.Invalid)
            {
                _statusProvider.SetAutoSaml(_clientSettings.SamlAutoSignIn == Toggle.Enabled);
            }

            if (_clientSettings.AutoStart != Toggle.Invalid)
            {
                _statusProvider.SetAutoStart(_clientSettings.AutoStart == Toggle.Enabled);
            }
        }

        Log.Trace("Client auto-update URL '" + authorizationData?.ClientUpdateUrl + "'");

        // An empty or missing update URL means there is no update to start.
        if (string.IsNullOrEmpty(authorizationData?.ClientUpdateUrl))
        {
            return;
        }

        if (_disposing)
        {
            Log.Debug("Skipping auto-update because disposing");
            return;
        }

        // The new entitlements have been stored so we can start the version update.
        Log.Debug("Found client update URL '" + authorizationData.ClientUpdateUrl + "'");
        // A false result is only logged. The session goes on, and a later entitlement update can
        // try again.
        if (!await _versionUpdateLogic.TriggerVersionUpdateAsync(authorizationData.ClientUpdateUrl, authorizationData.ForceClientUpdate).ConfigureAwait(false))
        {
            Log.Warn("Failed to trigger client version update.");
        }
    }

    /// <summary>
    /// Handle connection status changed event from sites logic to update connection status.
    /// </summary>
    public void HandleConnectionStatusChanged()
    {
        // Pushes the current state whenever the sites logic reports a change in connection status.
        _statusProvider.SendCurrentState();
    }

    /// <summary>
    /// Completes the sign-in step for telemetry based on the provided connection status.
    /// This method should be called when establishing a connection to ensure telemetry
    /// tracking is properly finalized for sign-in operations.
    /// </summary>
    /// <param name="connectionStatus">The connection status to use for completing sign-in telemetry.</param>
    internal void CompleteSigninTelemetryForConnectionStatus(ConnectionStatus connectionStatus)
        => _sessionTelemetry.Signin.CompleteSigninForConnectionStatus(connectionStatus);

    /// <summary>
    /// Handle event from ControllerLoginApi that a collective failover has been triggered.
    /// </summary>
    /// <returns>Should the failover be triggered?</returns>
    private async Task<bool> HandleOnCollectiveFailoverTriggeredAsync()
    {
        // Called by both the controller API and the sites logic. It returns whether a failover was
        // started, and only profile groups can fail over.
        if (!_statusProvider.IsProfileGroup)
        {
            return false;
        }

        Log.Info("Collective failover triggered.");

        // With no recorded unavailable time, "now" is used, giving zero minutes and a wait.
        // Example: first unavailable 30 s ago is 0.5 minutes, below 1, so no failover; at 90 s it
        // goes ahead.
        var firstUnavailableAt = _statusProvider.GetFirstUnavailableAtInGroup() ?? DateTimeOffset.Now;
        var timeAlreadyUnavailable = (DateTimeOffset.Now - firstUnavailableAt).TotalMinutes;

        const int waitingTimeToFailoverInMinutes = 1;
        if (timeAlreadyUnavailable < waitingTimeToFailoverInMinutes)
        {
            Log.Warn("All profiles are unavailable. Waiting until next retry.");
            return false;
        }

        // A silent DNS points to a local network problem, so switching collectives would not help.
        if (!await _controllerLoginApi.IsDnsResponsive().ConfigureAwait(false))
        {
            Log.Info("Looks like a local network problem, skipping failover.");
            return false;
        }

        // Marks this profile unavailable, enables auto-login for the next profile, flags the
        // failover and reselects a profile.
        UnavailableAt = DateTimeOffset.UtcNow;
        _statusProvider.ShouldAutoLogin = true;
        _statusProvider.MarkCollectiveFailoverPending();
        _statusProvider.SetupLogic.RefreshSelectedProfile();

        return true;
    }

    public async Task ProcessAsync(Time currentTime)
    {
        // The queued state is applied first, so a `Logout` queued since the last tick takes effect
        // before any state work runs.
        await UpdateToQueuedStateAsync();

        try
        {
            await _internalState.ProcessAsync(currentTime);
        }
        catch (InvalidOperationException ex)
        {
            Log.Warn($"InvalidOperationException in Session Process: {ex.Message}");
            if (_controllerLogic != null)
            {
                await _controllerLogic.DisposeAsync().ConfigureAwait(false);
            }

            if (_loginLogic != null)
            {
                await _loginLogic.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    public bool IsLicenseExpiredErrorMessage()
    {
        var loginAction = _statusProvider.GetPendingConsumerActions().FindFirstLoginAction();
        // A login action whose error carries code 402 counts as an expired licence; no pending
        // login action gives false.
        return loginAction?.ErrorMessage?.Code == 402;
    }

    public void ClearLoginErrorMessage()
    {
        var loginAction = _statusProvider.GetPendingConsumerActions().FindFirstLoginAction();
        loginAction?.RemoveErrorMessage();
    }

    /// <summary>
    /// Process sub logic
    /// </summary>
    internal async Task ProcessSubLogicAsync(Time currentTime)
    {
        // Nothing runs while the platform reports that it should not be running.
        if (!_platformTools.ShouldIBeRunning)
        {
            // Skip processing sub logic if the platform tools are too busy (e.g. windows service started or stopped)
            return;
        }

        // Device network logic runs before the suspension check, so it keeps running while
        // suspended; it raises the suspend, resume and IP-change events handled here.
        if(_deviceNetworkLogic != null)
        {
            await _deviceNetworkLogic.ProcessAsync(currentTime).ConfigureAwait(false);
        }

        // While suspended, user actions, the controller, the driver, sites and client apps are all
        // skipped.
        if (IsSuspended)
        {
            return;
        }

        if (_userActionLifeCycleLogic != null)
        {
            await _userActionLifeCycleLogic.ProcessAsync().ConfigureAwait(false);
        }
        
        if (_controllerLogic != null)
        {
            await _controllerLogic.ProcessAsync(currentTime).ConfigureAwait(false);
        }

        // process driver before site logic due to sites depending on having tun
        await ProcessVpnDriverAsync(currentTime).ConfigureAwait(false);

        // No site status provider counts as "no change". `sitesOnChange` is filled only by the
        // provider, and both values go to the sites logic.
        Client.Logic.Components.Sites.Types.Sites sitesOnChange = null;
        var siteListChanged = _siteStatusProvider?.GetSitesOnChange(out sitesOnChange) ?? false;
        if (_sitesLogic != null)
        {
            await _sitesLogic.SynchronizeSitesAsync(sitesOnChange, siteListChanged, currentTime).ConfigureAwait(false);
        }

        if (_clientAppLogic != null)
        {
            await _clientAppLogic.ProcessAsync().ConfigureAwait(false);
        }

        // Runs last so the details published to the UI reflect this tick's site synchronisation.
        UpdateAvailableSites();
    }

    /// <summary>
    /// Driver errors are split by type. An incompatible driver is only logged and the session
    /// continues, while a malfunction queues a logout that keeps the credentials and shows the
    /// error.
    /// </summary>
    private async Task ProcessVpnDriverAsync(Time currentTime)
    {
        try
        {
            if (_vpnDriverLogic != null)
            {
                await _vpnDriverLogic.ProcessAsync(currentTime).ConfigureAwait(false);
            }
        }
        catch (ApiVersionIncompatibleException e)
        {
            Log.Error("Incompatible TUN driver detected. Details: " + e.Message);
        }
        catch (VpnDriverMalfunctionException e)
        {
            Log.Error("Error in TUN driver. Error: " + e.Message);
            Logout(false, new ErrorMessage(e.Message));
        }
    }

    internal async Task ProcessLoggingInAsync(Time currentTime)
    {
        if (_loginLogic == null)
        {
            return;
        }

        // The pending sign-out message and credential flag go to the login logic, and the message
        // is cleared straight after, so it is shown only on this pass.
        var isLoggedIn = await _loginLogic.ProcessAsync(_logoutErrorMessage, _removeCredentialsOnLogout, currentTime);
        _logoutErrorMessage = null;

        if (!isLoggedIn)
        {
            return;
        }

        Log.Debug("Login finished.");

        // On success the session moves to `LoggedInState` with the connecting timeout, then runs
        // the new helpers in the same tick instead of waiting for the next one.
        await UpdateInternalStateAsync(new LoggedInState(this, _settingsManager.TimeoutSettings.ConnectingStatusTimeout));
        if (_deviceNetworkLogic != null)
        {
            await _deviceNetworkLogic.ProcessAsync(currentTime).ConfigureAwait(false);
        }
        await ProcessVpnDriverAsync(currentTime).ConfigureAwait(false);
        await ProcessSubLogicAsync(currentTime).ConfigureAwait(false);
    }

    internal async Task ProcessDisconnectingAsync()
    {
        Log.Info("Disconnecting.");

        // Only a logout that asked for credential removal wipes the certificate, credentials,
        // refresh token, cookies, remember-me and certificate pin.
        if (_removeCredentialsOnLogout)
        {
            await ClearLoginSettingsAsync().ConfigureAwait(false);
            _platformTools.ClearCookies();
            await _statusProvider.AppSettings.Setup.ClearRememberMeAsync().ConfigureAwait(false);
            (Profile.IdentityProvider as CertificateIdentityProvider)?.SecureCertificate?.RemoveCertificatePin();
        }

        // Remove any sensitive information, so user needs to login again
        Logout();
        // Carries the controller's keep-me-signed-in policy over to the next login, since the
        // controller settings are not refreshed until then.
        _loginData.ForceKeepMeSignedIn = ClientSettings?.KeepMeSignedIn;

        // Clears the action center and the session details after the tokens have been dropped.
        await ActionCenter.CleanUpAsync().ConfigureAwait(false);

        SessionDetailsHandler.CleanUp();
        // Started without awaiting, so applying profile configurations from disk may finish after
        // the state change below.
        _ = _statusProvider.SetupLogic.ApplyProfileConfigurationsFromDiskAsync();

        // Goes back to logging in, then turns auto-login off so the next profile does not sign in
        // by itself, and resets the group's availability before reselecting.
        await UpdateInternalStateAsync(new LoggingInState(this));
        _statusProvider.ShouldAutoLogin = false;
        _statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
        _statusProvider.SetupLogic.RefreshSelectedProfile();

        Log.Debug($"Disconnect complete, internal state '{_internalState}'");
    }

    public async Task PrepareStateAsync(IInternalState internalState)
    {
        // Builds the helper logic a state needs. Only `LoggingInState` and `LoggedInState` get
        // anything; any other state only produces the log line.
        Log.Debug("Prepare state '" + internalState.PrintClassName() + "'");

        if (internalState is LoggingInState)
        {
            // The auto-login decision is a delegate, so the login logic reads `ShouldAutoLogin` as
            // it is at each attempt.
            _loginLogic = _loginLogicFactory.Create(_loginData,
                () => _statusProvider.ShouldAutoLogin,
                _clientType == ClientType.Sso
            );
            _loginLogic.OnAttemptDropped += SessionDetailsHandler.CleanUp;

            return;
        }

        if (internalState is LoggedInState)
        {
            // The site status provider comes first because the device network, driver, sites and
            // controller logics all take it.
            _siteStatusProvider = await _connectedLogicFactory.CreateSiteStatusProviderAsync(_loginData).ConfigureAwait(false);

            _deviceNetworkLogic = _connectedLogicFactory.CreateDeviceNetworkLogic(_siteStatusProvider);
            await _deviceNetworkLogic.InitializeAsync().ConfigureAwait(false);

            _deviceNetworkLogic.OnSuspendAsync += HandleNetworkSuspendAsync;
            _deviceNetworkLogic.OnResume += HandleNetworkResume;
            _deviceNetworkLogic.OnIpAddressChange += HandleIpAddressChange;

            _vpnDriverLogic = _connectedLogicFactory.CreateVpnDriverLogic(_siteStatusProvider);
            _vpnDriverLogic.OnNetworkIdleStatus += HandleNetworkIdleStatus;

            // Resets the network-activity time, so network idle time is measured from sign-in and
            // not from an earlier session.
            lock (_networkActivityLock)
            {
                _lastNetworkActivity = DateTimeOffset.UtcNow;
            }

            _userActionLifeCycleLogic = _connectedLogicFactory.CreateUserActionLifeCycleLogic(_loginData);
            // Messages of the day the user already confirmed are dropped before the queued
            // consumables are replayed, so they are not shown again.
            _loginData.Consumables.RemoveAll(consumable => consumable is MotdConsumable motd && _settingsManager.IsMessageOfTheDayConfirmed(motd.MessageOfTheDay));
            await _userActionLifeCycleLogic.ConsumeAsync(_loginData.Consumables);

            _sitesLogic = _connectedLogicFactory.CreateSitesLogic(_tokenProvider, _userActionLifeCycleLogic, _siteStatusProvider);
            // The sites logic and the controller logic both report "all unavailable" to the same
            // failover handler.
            _sitesLogic.OnAllSitesUnavailableAsync += HandleOnCollectiveFailoverTriggeredAsync;
            var nextTokens = _tokenProvider.AuthorizationData?.Tokens;
            if (nextTokens != null)
            {
                _sitesLogic.UpdateSiteUuids(nextTokens);
            }

            // Client apps can be used standalone without any split tunnel sites.
            _clientAppLogic = _connectedLogicFactory.CreateClientAppLogic(_tokenProvider, _sitesLogic, _userActionLifeCycleLogic);
            // Given the current site entitlements right away, or an empty set when there is no
            // authorization data.
            _clientAppLogic.ParseEntitlementToken(_tokenProvider.AuthorizationData?.SiteEntitlements ?? new());

            _controllerLogic = _connectedLogicFactory.CreateControllerLogic(_loginData, _userActionLifeCycleLogic, _siteStatusProvider);
            _controllerLogic.OnLogout += Logout;
            _controllerLogic.OnCollectiveFailoverTriggeredAsync += HandleOnCollectiveFailoverTriggeredAsync;
            _controllerLogic.OnRefreshSelectedProfile += HandleRefreshSelectedProfile;

            // Runs last, once every listener is attached, so the first site configuration reaches
            // all of them.
            _siteStatusProvider.UpdateSiteConfig();
        }
    }

    public async Task DiscardStateAsync(IInternalState internalState)
    {
        // Teardown happens in stages. Leaving logging-in only drops the login logic reference.
        // Leaving logged-in releases the controller and user-action logic. The driver, network,
        // site and client-app helpers stay until `DisconnectingState` is discarded.
        Log.Debug("Discard state '" + internalState.PrintClassName() + "'");

        if (internalState is LoggingInState)
        {
            _loginLogic = null;
        }
        else if (internalState is LoggedInState)
        {
            // The signed-in teardown runs inside the sign-out telemetry step.
            await _sessionTelemetry.Signin.RunSignoutAsync(async () =>
            {
                if (_controllerLogic != null)
                {
                    _controllerLogic.OnLogout -= Logout;
                    _controllerLogic.OnCollectiveFailoverTriggeredAsync -= HandleOnCollectiveFailoverTriggeredAsync;
                    _controllerLogic.OnRefreshSelectedProfile -= HandleRefreshSelectedProfile;
                    await _controllerLogic.DisposeAsync().ConfigureAwait(false);
                }
                _controllerLogic = null;

                if (_userActionLifeCycleLogic != null)
                {
                    await _userActionLifeCycleLogic.DisposeAsync().ConfigureAwait(false);
                }
                _userActionLifeCycleLogic = null;

                // Only the idle callback is detached here; the driver itself is disposed when
                // `DisconnectingState` is discarded.
                if(_vpnDriverLogic != null)
                {
                    _vpnDriverLogic.OnNetworkIdleStatus -= HandleNetworkIdleStatus;
                }
            }).ConfigureAwait(false);
        }
        else if (internalState is DisconnectingState)
        {
            // Unsubscribes before disposing, so no suspend or resume event can reach this session
            // while the network logic shuts down.
            if (_deviceNetworkLogic != null)
            {
                _deviceNetworkLogic.OnSuspendAsync -= HandleNetworkSuspendAsync;
                _deviceNetworkLogic.OnResume -= HandleNetworkResume;
                _deviceNetworkLogic.OnIpAddressChange -= HandleIpAddressChange;
                _deviceNetworkLogic.Dispose();
            }

            _deviceNetworkLogic = null;

            if (_vpnDriverLogic != null)
            {
                await _vpnDriverLogic.DisposeAsync().ConfigureAwait(false);
            }
            _vpnDriverLogic = null;
            // The site status provider is disposed after the driver and network logics that were
            // built from it.
            _siteStatusProvider?.Dispose();
            _siteStatusProvider = null;
            if (_sitesLogic != null)
            {
                _sitesLogic.OnAllSitesUnavailableAsync -= HandleOnCollectiveFailoverTriggeredAsync;
                await _sitesLogic.DisposeAsync().ConfigureAwait(false);
            }
            _sitesLogic = null;

            _clientAppLogic?.Dispose();
            _clientAppLogic = null;
        }
    }

    public async Task LogExtraInfoAsync(string systemTempDir)
    {
        // Writes the entitlements as indented JSON to `entitlements.json` in the given folder,
        // replacing any earlier file.
        var entitlements = SessionDetailsHandler.GetEntitlementsContracts().ToJson(Serializer.IndentedJson);
        File.WriteAllText(Path.Combine(systemTempDir, "entitlements.json"), entitlements);

        // Driver diagnostics are added only when a driver exists.
        if (_vpnDriverLogic != null)
        {
            await _vpnDriverLogic.LogExtraInfoAsync().ConfigureAwait(false);
        }
    }

    private async Task UpdateToQueuedStateAsync()
    {
        // With nothing queued, the current state is kept.
        if (_queuedState == null)
        {
            return;
        }

        Log.Debug($"Queued state '{_queuedState}' ({Profile.ToLogString()})");
        await UpdateInternalStateAsync(_queuedState);
        // The queue is cleared even when the transition was rejected, so a refused state is not
        // tried again.
        _queuedState = null;
    }

    private async Task UpdateInternalStateAsync(SessionLogicState newState)
    {
        // The current state decides whether the move is allowed. On false the session stays in its
        // present state and nothing is logged.
        if (!await _internalState.DoTransitionAsync(newState))
        {
            return;
        }

        Log.Info($"NewLogicState '{newState}', prev '{_internalState}' ({Profile.ToLogString()})");
        _internalState = newState;
    }

    /// <summary>
    /// Result of `GetConnectedSites`, which returns null instead of a value when there is no sites
    /// logic.
    /// </summary>
    public enum ConnectedSitesStatus
    {
        None = 0,
        Partially = 1,
        All = 2,
    }
}
