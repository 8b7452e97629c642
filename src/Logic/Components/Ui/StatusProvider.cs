/*
 * Connects calls from the UI layer to the session, setup, settings and storage logic, and passes
 * events from those components back out as its own events. Most read-only properties resolve
 * through the current session at the moment they are read, and fall back to a default instance or
 * value when there is no current session. AppSettings is the shared in-memory state: command
 * methods change it, and SendCurrentState tells listeners to read it again. When the session
 * collection changes session, the event subscriptions are moved to the new session's ActionCenter
 * and SessionDetailsHandler. SessionCollectionLogic has to be assigned after construction to wire
 * up its events; until then, calls that are routed to it do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Ui;

public class StatusProvider : IActionCenterConsumer
{
    public SetupLogic SetupLogic { get; }
    private readonly LogPackageHandler _logPackageHandler;
    private readonly ISettingsManager _settingsManager;
    private readonly ISecureStorage _secureStorage;
    private readonly ISystemInformationProvider _systemInformationProvider;
    public readonly AppSettings AppSettings;
    private readonly IVersionUpdateLogic _versionUpdateLogic;
    /// <summary>
    /// Set when a web profile reload is requested while a connection is not idle; Logout clears it
    /// and runs the reload it deferred.
    /// </summary>
    private bool _profilesNeedReload;

    /// <summary>
    /// These defaults keep AppShortcutStore, ClientSettings and SessionDetailsHandler from
    /// returning null when there is no current session, so callers can dereference them without
    /// checking.
    /// </summary>
    private readonly ClientApps.Types.AppShortcutStore _defaultShortcutStore = new();
    private readonly ControllerDefinedClientSettings _clientSettingsDefault = new();
    private readonly SessionDetailsHandler _sessionDetailsHandlerDefault = new();

    public event SuspendOrResumeDelegate OnSuspendOrResume;
    public event CleanUpStateDelegate OnCleanUpState;
    public event SendCurrentStateDelegate OnSendCurrentState;
    public event SendStoredSettingsDelegate OnSendStoredSettings;
    public event SendToastNotificationDelegate OnSendToastNotification;
    public event SendUiNavigationDelegate OnSendUiNavigation;
    public event SendOsNotificationDelegate OnSendOsNotification;
    public event ShutdownDelegate OnShutdown;
    public event ReadyDelegate OnReady;
    public event Func<Task> OnPendingConsumerActionsUpdatedAsync;
    public event SamlLinkDelegate OnSendSamlLink;
    public event WeblinkActivatedDelegate OnSendWeblink;
    public event RemoteSessionActivatedDelegate OnSendRemoteSession;
    public event LogoutDelegate OnLogout;
    public event Action OnWebStatusUpdated;

    private readonly SessionCollection _sessionCollection;
    private SessionCollectionLogic _sessionCollectionLogic;

    public SessionCollectionLogic SessionCollectionLogic
    {
        private get => _sessionCollectionLogic;
        // The setter only adds handlers and never detaches them from an earlier instance, so
        // assigning the same instance twice subscribes each handler twice.
        set
        {
            _sessionCollectionLogic = value;
            if (_sessionCollectionLogic != null)
            {
                _sessionCollectionLogic.OnSendCurrentState += SendCurrentState;
                _sessionCollectionLogic.OnFinishProfileSwitch += HandleOnFinishProfileSwitch;
                // The selected profile id is written straight to the settings manager and is not
                // stored here.
                _sessionCollectionLogic.OnProfileSelected += profileId => _settingsManager.Profile = profileId;
                _sessionCollectionLogic.OnSendToastNotification += SendToastNotification;
                _sessionCollectionLogic.OnSendUiNavigation += SendUiNavigation;
                _sessionCollectionLogic.OnSendOsNotification += SendOsNotification;
            }
        }
    }

    /// <summary>
    /// Both return null, rather than false or a default time, when no SessionCollectionLogic has
    /// been assigned.
    /// </summary>
    public bool? IsSessionFallback() => _sessionCollectionLogic?.IsFallbackSession();
    public DateTimeOffset? GetFirstUnavailableAtInGroup() => _sessionCollectionLogic?.GetFirstUnavailableAtInGroup();

    /// <summary>
    /// This is read from the collection on every access, so every property derived from it follows
    /// whichever session is current at that moment.
    /// </summary>
    private ISessionLogic CurrentSessionLogic => _sessionCollection.CurrentSessionLogic;

    public IActionCenter ActionCenter => CurrentSessionLogic?.ActionCenter;

    public AppShortcutStore AppShortcutStore => ActionCenter?.AppShortcutStore ?? _defaultShortcutStore;

    public void ManuallyTriggeredFallback()
    {
        if (_sessionCollectionLogic != null)
        {
            _sessionCollectionLogic.IsManuallyTriggeredFallback = true;
        }
    }

    public ControllerDefinedClientSettings ClientSettings => CurrentSessionLogic?.ClientSettings ?? _clientSettingsDefault;
    public string HelpUrl => CurrentSessionLogic?.HelpUrl;

    public bool ShouldAutoLogin { get; set; }

    public bool IsProfileGroup => CurrentSessionLogic?.Profile?.Grouping != null;

    public SessionDetailsHandler SessionDetailsHandler => CurrentSessionLogic?.SessionDetailsHandler ?? _sessionDetailsHandlerDefault;

    /// <summary>
    /// Idle with no session; ReloadWebProfiles depends on this, so with no session a reload runs at
    /// once instead of being deferred.
    /// </summary>
    public ConnectionStatus ConnectionStatus => CurrentSessionLogic?.ConnectionStatus ?? ConnectionStatus.Idle;

    public bool Suspended => CurrentSessionLogic?.IsSuspended ?? false;

    public string CurrentCollective => CurrentSessionLogic?.Profile?.CaFingerprint;

    public bool HasPendingVersionUpdate => _versionUpdateLogic.HasPendingVersionUpdate();

    public IReadOnlyList<string> ProfilesControlledByAdminCollectives
    {
        get => _settingsManager.ProfilesControlledByAdminCollectives;
        set => _settingsManager.ProfilesControlledByAdminCollectives = value;
    }

    /// <summary>
    /// Subscriptions made here to setup, log, storage and session collection events are never
    /// removed, so this object lives as long as those sources.
    /// </summary>
    public StatusProvider(SetupLogic setupLogic, LogPackageHandler logPackageHandler, ISettingsManager settingsManager,
        ISecureStorage secureStorage, ISystemInformationProvider systemInformationProvider,
        IVersionUpdateLogic versionUpdateLogic, AppSettings appSettings, SessionCollection sessionCollection)
    {
        SetupLogic = setupLogic;
        _versionUpdateLogic = versionUpdateLogic;
        SetupLogic.OnSetupUpdated += SendCurrentState;
        _logPackageHandler = logPackageHandler;
        _logPackageHandler.OnSaveLogsAsync += HandleSaveLogsAsync;
        _settingsManager = settingsManager;
        _secureStorage = secureStorage;
        _secureStorage.OnReload += ReloadWebProfiles;
        _systemInformationProvider = systemInformationProvider;
        AppSettings = appSettings;
        _sessionCollection = sessionCollection;
        _sessionCollection.OnSessionChanging += HandleSessionChanging;
        _sessionCollection.OnStartProfileSwitch += HandleOnStartProfileSwitch;
    }

    public List<IAction> GetPendingConsumerActions()
    {
        // Returns a new empty list when no session or ActionCenter exists, so callers never
        // receive null.
        return ActionCenter != null
            ? ActionCenter.GetPendingConsumerActions()
            : [];
    }

    public IUserAction GetUserActionFromId(string id)
    {
        return ActionCenter?.GetUserActionFromId(id);
    }

    public void HandleIsClientUpdatingState(bool isUpdating)
    {
        AppSettings.UpdateClientData.IsClientUpdating = isUpdating;
        SendCurrentState();
    }

    private void HandleOnStartProfileSwitch()
    {
        // Stamped with local time and sent out at once, so the UI can show that a switch is in
        // progress.
        AppSettings.LastProfileSwitch = new SwitchingProfileInformation
        {
            SwitchingStatus = ProfileSwitching.Switching,
            Timestamp = new(DateTime.Now)
        };
        SendCurrentState();
    }

    private void HandleOnFinishProfileSwitch()
    {
        // Moves to Done only from Switching and sends no state itself; a finish event without a
        // start leaves LastProfileSwitch as it was.
        if (AppSettings.LastProfileSwitch is { SwitchingStatus: ProfileSwitching.Switching })
        {
            AppSettings.LastProfileSwitch = new SwitchingProfileInformation
            {
                SwitchingStatus = ProfileSwitching.Done, Timestamp = new(DateTime.Now)
            };
        }
    }

    /// <summary>
    /// Detaches from the ActionCenter and SessionDetailsHandler that CurrentSessionLogic resolves
    /// to when called, then attaches to those of the passed session; removing a handler that was
    /// never added has no effect on a .NET event.
    /// </summary>
    private void HandleSessionChanging(ISessionLogic sessionLogic)
    {
        if (ActionCenter != null)
        {
            ActionCenter.OnPendingConsumerActionsUpdatedAsync -= NotifyOnPendingConsumerActionsUpdatedAsync;
            ActionCenter.OnSendWeblink -= NotifyOnSendWeblink;
            ActionCenter.OnSendRemoteSession -= NotifyOnSendRemoteSession;
            ActionCenter.OnSendSamlLink -= NotifyOnSendSamlLink;
            ActionCenter.OnSendCurrentState -= SendCurrentState;
        }

        if (SessionDetailsHandler != null)
        {
            SessionDetailsHandler.OnWebStatusUpdated -= OnWebStatusUpdated;
        }

        // A null session leaves every handler detached, so no ActionCenter events are forwarded
        // until a session arrives.
        if (sessionLogic == null)
        {
            Log.Info("No session currently in use");
            return;
        }

        if (sessionLogic.SessionDetailsHandler != null)
        {
            sessionLogic.SessionDetailsHandler.OnWebStatusUpdated += OnWebStatusUpdated;
        }
        // Raised right away so listeners refresh for the new session without waiting for its
        // handler to fire.
        OnWebStatusUpdated?.Invoke();

        Log.Debug("Session has been updated");

        sessionLogic.ActionCenter.OnPendingConsumerActionsUpdatedAsync += NotifyOnPendingConsumerActionsUpdatedAsync;
        sessionLogic.ActionCenter.OnSendWeblink += NotifyOnSendWeblink;
        sessionLogic.ActionCenter.OnSendRemoteSession += NotifyOnSendRemoteSession;
        sessionLogic.ActionCenter.OnSendSamlLink += NotifyOnSendSamlLink;
        sessionLogic.ActionCenter.OnSendCurrentState += SendCurrentState;
    }

    public void SendCurrentState()
    {
        OnSendCurrentState?.Invoke();
    }

    public void CleanState()
    {
        Log.Debug("Clean state");
        OnCleanUpState?.Invoke();
    }

    public void Logout(bool clearCredentials)
    {
        Log.Debug("Logging out");
        // The deferred reload below runs after logout; the flag is cleared first and the reload
        // task is started without being awaited.
        _sessionCollectionLogic?.Logout(clearCredentials);
        if (_profilesNeedReload)
        {
            _profilesNeedReload = false;
            SetupLogic.ReloadProfilesForWebAsync();
        }
    }

    public async Task SuspendAsync()
    {
        Log.Debug("Suspending");
        // With no SessionCollectionLogic this awaits a completed task, so the suspend notification
        // and state push still happen.
        await (SessionCollectionLogic?.SuspendAsync() ?? Task.CompletedTask);
        NotifyOnSuspendOrResume();
    }

    public void Resume()
    {
        Log.Debug("Resuming");
        SessionCollectionLogic?.Resume();
        NotifyOnSuspendOrResume();
    }

    public void Shutdown()
    {
        Log.Debug("Shutting down");
        OnShutdown?.Invoke();
    }

    public void SwitchProfile(string id)
    {
        if (id == null)
        {
            Log.Info("SwitchProfile called with null ID; ignoring.");
            return;
        }

        Log.Debug($"Switch profile {id}");
        // Started without being awaited, so this returns before the profile has been set.
        SetupLogic.SetProfileAsync(id);
    }

    public void AbortProfileSelection()
    {
        _sessionCollectionLogic?.AbortProfileSelection();
    }

    /// <summary>
    /// False both when selection is not ongoing and when no SessionCollectionLogic is assigned.
    /// </summary>
    public bool ProfileSelectionOngoing => _sessionCollectionLogic is { ProfileSelectionOngoing: true };

    public void MarkCollectiveFailoverPending() =>
        _sessionCollectionLogic?.MarkFailoverPending();

    public bool CollectiveFailoverJustCompleted =>
        _sessionCollectionLogic?.FailoverJustCompleted ?? false;

    public void ClearCollectiveFailoverJustCompleted() =>
        _sessionCollectionLogic?.ClearFailoverJustCompleted();
    
    /// <summary>
    /// Runs when secure storage signals a reload; if a connection is active, the reload waits for
    /// the next Logout.
    /// </summary>
    public void ReloadWebProfiles()
    {
        Log.Info("Signal received for reloading web profiles.");
        if (ConnectionStatus == ConnectionStatus.Idle)
        {
            SetupLogic.ReloadProfilesForWebAsync();
        }
        else
        {
            _profilesNeedReload = true;
        }
    }

    public void ClearProfiles()
    {
        // Each removal is started without being awaited, so the loop finishes before the removals
        // complete.
        foreach (var profile in _sessionCollection.Profiles)
        {
            SetupLogic.RemoveProfileAsync(profile);
        }
    }
    
    public async Task WipeDataAsync()
    {
        Log.Debug("Wiping data");
        // Secure storage is wiped before the settings manager; if the storage wipe throws, the
        // settings are left in place.
        await _secureStorage.WipeAsync().ConfigureAwait(false);
        _settingsManager.Wipe();
    }

    public async Task ReadyAsync(ReadyParams readyParams)
    {
        // Guarded so the params are only serialised to JSON when debug logging is enabled.
        if (Log.IsDebugEnabled)
        {
            Log.Debug($"NotifyOnReady with '{readyParams.ToJson()}'");
        }

        Log.Trace("Received ready");
        if (!string.IsNullOrEmpty(readyParams.StoredSettingsBlob))
        {
            Log.Info("Received storage blob from the UI.");
            await _secureStorage.SaveFromBlobAsync(readyParams.StoredSettingsBlob).ConfigureAwait(false);
            // The blob is written to secure storage first, so these flags are read back from the
            // settings manager after the stored values have been restored.
            AppSettings.AutoSaml = _settingsManager.AutoSaml;
            AppSettings.NoIntroMessage = _settingsManager.NoIntroMessage;
            if (AppSettings.NoIntroMessage)
            {
                // When the intro message is turned off, the banner is marked as shown on the
                // current session's details, or on the default handler if there is no session.
                if (SessionDetailsHandler != null)
                {
                    SessionDetailsHandler.SessionDetails.PortalBannerShown = true;
                }
            }
        }

        OnReady?.Invoke();
        SendCurrentState();
        // Set after OnReady and the state push, so their handlers still see the previous
        // ShouldAutoLogin value.
        ShouldAutoLogin = readyParams.AutoLogin;
    }

    public void SetAutoStart(bool autoStart)
    {
        AppSettings.AutoStart = autoStart;
        // Each of these setters changes AppSettings in memory first and then goes through
        // UpdateSettings to persist the change and push state.
        UpdateSettings(AppSettings);
    }

    public void SetAutoSaml(bool autoSaml)
    {
        AppSettings.AutoSaml = autoSaml;
        UpdateSettings(AppSettings);
    }

    public void SetPinCaching(bool pinCaching)
    {
        AppSettings.PinCaching = pinCaching;
        UpdateSettings(AppSettings);
    }

    public void SetLocale(string locale)
    {
        if (locale == null)
        {
            Log.Info("SetLocale called with null locale; ignoring.");
            return;
        }

        Log.Info($"Setting locale to {locale}.");
        // The locale is only applied to the resource helper; it is neither persisted nor followed
        // by a state push.
        I18NHelper.SetLanguageFromLocale(locale);
    }

    public void SetNoIntroMessage(bool noIntroMessage)
    {
        AppSettings.NoIntroMessage = noIntroMessage;
        UpdateSettings(AppSettings);
    }

    public void SetSystemInformation(string locale, string os, string version, string deviceId, object browser, string host)
    {
        // The version is only logged, and the host is kept in AppSettings rather than passed to
        // the system information provider.
        Log.Info($"Setting system information to locale: {locale}, os: {os}, version: {version}, deviceId: {deviceId}");
        _systemInformationProvider.SetWebInformation(locale, os, deviceId, browser);
        AppSettings.BrowserHost = host;
    }
    
    public Task<string> SaveLogsAsync()
    {
        return _logPackageHandler.SaveLogsAsync();
    }

    public void PortalIntroductionShown()
    {
        SessionCollectionLogic?.PortalBannerShown();
    }

    public void SendStoredSettings(string secureStorageBlob)
    {
        OnSendStoredSettings?.Invoke(secureStorageBlob);
    }

    public void SendToastNotification(bool success, ToastNotificationType notificationType)
    {
        OnSendToastNotification?.Invoke(success, notificationType);
    }

    public void SendUiNavigation(UiNavigationType navigationType)
    {
        OnSendUiNavigation?.Invoke(navigationType);
    }

    public void SendOsNotification(OsNotificationType notificationType)
    {
        OnSendOsNotification?.Invoke(notificationType);
    }

    private void UpdateSettings(AppSettings settings)
    {
        Log.Trace("[NotifyOnSettingsUpdated]");
        // In service mode this returns before persisting and before SendCurrentState, though the
        // caller has already changed AppSettings in memory.
        if (_settingsManager.IsService)
        {
            return;
        }

        _settingsManager.AutoStart = settings.AutoStart;
        _settingsManager.AutoSaml = settings.AutoSaml;
        _settingsManager.PinCaching = settings.PinCaching;
        _settingsManager.NoIntroMessage = settings.NoIntroMessage;

        // Turning pin caching off removes the stored pin of the selected profile, but only when
        // that profile uses a certificate identity provider.
        if(!settings.PinCaching)
            (_sessionCollection.SelectedProfile?.IdentityProvider as CertificateIdentityProvider)?.SecureCertificate?.RemoveCertificatePin();

        SendCurrentState();
    }

    private void NotifyOnSuspendOrResume()
    {
        Log.Trace($"[{nameof(NotifyOnSuspendOrResume)}]");
        OnSuspendOrResume?.Invoke();
        SendCurrentState();
    }
    
    public async Task<(bool success, ErrorMessage error)> StartUpdatingAsync()
    {
        // State is pushed before the update starts so the UI shows progress; after success
        // IsClientUpdating stays true, and only a failure resets it.
        AppSettings.UpdateClientData.IsClientUpdating = true;
        SendCurrentState();

        var (success, error) = await _versionUpdateLogic.StartUpdatingAsync();

        if (success)
        {
            AppSettings.UpdateClientData.HasError = false;
            AppSettings.UpdateClientData.ErrorMessage = null;
        }
        else
        {
            AppSettings.UpdateClientData.HasError = true;
            // A null error leaves ErrorMessage null while HasError is still true.
            AppSettings.UpdateClientData.ErrorMessage = error?.Message;
            AppSettings.UpdateClientData.IsClientUpdating = false;
        }

        SendCurrentState();

        return (success, error);
    }

    public async Task NotifyOnProfileConfigurationsUpdatedAsync(ProfileSettingsContract profileSettings, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyProfilesDirectly)
    {
        Log.Trace("[NotifyOnProfileConfigurationReceived]");
        // Both early returns skip the state push, so nothing is sent for a configuration that was
        // rejected.
        if (profileSettings == null)
        {
            Log.Debug("Empty profile configuration received. Disregarding.");
            return;
        }

        if (configuringCollectiveIdentifier == null)
        {
            Log.Warn("Not possible to configure profiles without collective identifier.");
            return;
        }
        if (applyProfilesDirectly)
        {
            // Set before the configuration is handled, and left true even if handling then returns
            // false.
            ShouldAutoLogin = true;
        }
        if (await SetupLogic.HandleProfileConfigurationAsync(profileSettings, configuringCollectiveIdentifier, applyProfilesDirectly).ConfigureAwait(false))
        {
            if (SessionCollectionLogic != null)
            {
                // A true result registers a user action that applies the saved configurations from
                // disk when it runs; a false result removes any such action. With no
                // SessionCollectionLogic, neither happens.
                await SessionCollectionLogic.AddProfileConfigurationUserActionAsync(async () =>
                {
                    await SetupLogic.ApplyProfileConfigurationsFromDiskAsync();
                });
            }
        }
        else
        {
            if (SessionCollectionLogic != null)
            {
                await SessionCollectionLogic.RemoveProfileConfigurationUserActionAsync().ConfigureAwait(false);
            }
        }

        SendCurrentState();
    }

    private async Task NotifyOnPendingConsumerActionsUpdatedAsync()
    {
        Log.Trace("[NotifyOnPendingConsumerActionsUpdated]");
        // Every async subscriber is awaited before the state push, so the UI reads state after the
        // handlers have finished.
        await AsyncEvent.InvokeAsync(OnPendingConsumerActionsUpdatedAsync).ConfigureAwait(false);
        SendCurrentState();
    }

    private void NotifyOnSendSamlLink(string url, Guid? instance)
    {
        Log.Trace($"[{nameof(NotifyOnSendSamlLink)}]");
        // With no instance, only the first subscriber in the invocation list receives the link,
        // through DynamicInvoke; with an instance, every subscriber does. For example, two
        // subscribers and a null instance means only the one added first is called.
        if (instance is null)
        {
            OnSendSamlLink?
                .GetInvocationList()
                .FirstOrDefault()?
                .DynamicInvoke(url, null);

            return;
        }
        OnSendSamlLink?.Invoke(url, instance);
    }

    private void NotifyOnSendWeblink(string url)
    {
        Log.Trace($"[{nameof(NotifyOnSendWeblink)}]");
        OnSendWeblink?.Invoke(url);
    }

    private void NotifyOnSendRemoteSession(RemoteSessionLaunchInfo info, Guid? instance)
    {
        Log.Trace($"[{nameof(NotifyOnSendRemoteSession)}]");
        OnSendRemoteSession?.Invoke(info, instance);
    }

    /// <summary>
    /// Called by the log package handler; extra session information is written into the temp
    /// directory before the shortcut store, or the default store, is returned.
    /// </summary>
    private async Task<AppShortcutStore> HandleSaveLogsAsync(string systemTempDir)
    {
        if (CurrentSessionLogic != null)
        {
            await CurrentSessionLogic.LogExtraInfoAsync(systemTempDir).ConfigureAwait(false);
        }

        return AppShortcutStore;
    }
}
