/*
 * Runs at most one session, for the selected profile, and drives it tick by tick from
 * ProcessAsync. Each tick compares the current session's profile id with the selection and ends a
 * mismatch through EndSessionAsync. It then starts a new session through StartSessionAsync, and
 * for a grouped profile SettlesOnAsync decides whether to stay on that profile or move on before
 * the session is processed. State that spans ticks lives in fields of this class: a pending
 * failover, the ids tried in a group and the selection's cancellation source. Its events tell the
 * UI when the session or the state changes.
 */
namespace Shared.Client.Logic.Components.Session;

using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.Provider;
using Shared.Debug;
using Shared.Telemetry;

/// <summary>
/// Keeps the session of the selected profile: on each tick of the business loop it creates the
/// session when a profile is selected, replaces it when the selection changes, disposes it when the
/// profile goes away, and processes it. The UI's session requests go to the current session.
/// </summary>
public class SessionCollectionLogic
{
    /// <summary>
    /// Given to the ControllerApi of each session this class creates.
    /// </summary>
    private const int ControllerConnectionTimeoutSeconds = 30;

    private readonly SessionCollection _sessionCollection;
    private readonly Setup.Setup _setup;
    private readonly StatusProvider _statusProvider;
    private readonly AppConfiguration _appConfiguration;
    private readonly AppSettings _appSettings;
    private readonly LogPackageHandler _logPackageHandler;
    private readonly IVersionUpdateLogic _versionUpdateLogic;
    private readonly ISystemInformationProvider _systemInformationProvider;
    /// <summary>
    /// Set by MarkFailoverPending and consumed by the next StartSessionAsync, which marks the new
    /// session as the failover session.
    /// </summary>
    private bool _failoverPending;
    /// <summary>
    /// ProcessAsync clears this and sets FailoverJustCompleted on the first tick where this
    /// session's status is not a disconnected one.
    /// </summary>
    private SessionLogic? _failoverSession;
    /// <summary>
    /// Profile ids already tried in the current group selection. A repeated Add of the same id
    /// fails, and that ends the selection.
    /// </summary>
    private readonly HashSet<string?> _selectionTried = new();
    /// <summary>
    /// Cancelled by AbortProfileSelection. A settled selection replaces it with a new source, so a
    /// cancel affects only the selection in progress.
    /// </summary>
    private CancellationTokenSource _selection = new();

    public SessionCollectionLogic(SessionCollection sessionCollection, Setup.Setup setup, StatusProvider statusProvider, AppConfiguration appConfiguration, AppSettings appSettings, IVersionUpdateLogic versionUpdateLogic, ISystemInformationProvider systemInformationProvider, LogPackageHandler logPackageHandler)
    {
        _sessionCollection = sessionCollection;
        _setup = setup;
        _statusProvider = statusProvider;
        _appConfiguration = appConfiguration;
        _appSettings = appSettings;
        _logPackageHandler = logPackageHandler;
        _versionUpdateLogic = versionUpdateLogic;
        _systemInformationProvider = systemInformationProvider;
    }

    public event SendCurrentStateDelegate? OnSendCurrentState;

    public event Action? OnFinishProfileSwitch;

    public event Action<string>? OnProfileSelected;

    public event SendToastNotificationDelegate? OnSendToastNotification;

    public event SendUiNavigationDelegate? OnSendUiNavigation;

    public event SendOsNotificationDelegate? OnSendOsNotification;

    /// <summary>
    /// While true, IsFallbackSession reports false. Every StartSessionAsync resets it.
    /// </summary>
    public bool IsManuallyTriggeredFallback { get; set; }

    /// <summary>
    /// True while SettlesOnAsync is still walking a group. AbortProfileSelection cancels the walk
    /// and clears this.
    /// </summary>
    public bool ProfileSelectionOngoing { get; private set; }

    /// <summary>
    /// A session started by a collective failover has connected; cleared by the UI's acknowledgement.
    /// </summary>
    public bool FailoverJustCompleted { get; private set; }

    private SessionLogic? CurrentSession => _sessionCollection.CurrentSession;

    public async Task ProcessAsync(Time currentTime)
    {
        var selectedProfile = _sessionCollection.SelectedProfile;
        var session = CurrentSession;
        // A session whose profile id differs from the selection is ended. The flag tells
        // EndSessionAsync whether another profile is taking over, so that the profile-switch start
        // is raised.
        if (session != null && session.Profile.ExtractedId != selectedProfile?.ExtractedId)
        {
            await EndSessionAsync(session, selectedProfile != null).ConfigureAwait(false);
            session = null;
        }

        // A new session needs a selected profile with both a controller URL and an identity
        // provider. Without them no session runs this tick.
        if (session == null && selectedProfile is { ControllerUrl: not null, IdentityProvider: not null })
        {
            session = await StartSessionAsync(selectedProfile).ConfigureAwait(false);
            // An unsettled group selection returns before processing. SettlesOnAsync has already
            // asked the setup logic to refresh the selected profile, and if that selects another
            // profile, the next tick ends this session.
            if (selectedProfile.Grouping != null && !await SettlesOnAsync(session).ConfigureAwait(false))
            {
                return;
            }
        }

        if (session == null)
        {
            return;
        }

        // The session sees its profile's group as it is now.
        session.Profile.Grouping = selectedProfile!.Grouping;

        await session.ProcessAsync(currentTime).ConfigureAwait(false);
        // The idle time passed in is the seconds since the UI last called, cast to int.
        await session.EvaluateIdleTimeoutAsync((int)(currentTime - _appSettings.LastUiCall).Seconds, currentTime).ConfigureAwait(false);

        // A failover completes once the failover session's status is no longer a disconnected one.
        // The state is pushed so that the UI can show it.
        if (_failoverSession == session && !session.ConnectionStatus.IsDisconnected())
        {
            _failoverSession = null;
            FailoverJustCompleted = true;
            OnSendCurrentState?.Invoke();
        }
    }

    /// <summary>
    /// A fallback session runs on a profile of a group other than the group's first.
    /// </summary>
    public bool IsFallbackSession()
    {
        var profile = CurrentSession?.Profile;
        // A session without a group, or a fallback the user triggered, never counts as a fallback.
        if (profile?.Grouping == null || IsManuallyTriggeredFallback)
        {
            return false;
        }

        // The group's first profile is the first one in stored order with the same grouping. For
        // example, with profiles A and B in group g, B as current gives true and A as current
        // gives false.
        var firstOfGroup = (_sessionCollection.Profiles ?? []).FirstOrDefault(p => p.Grouping == profile.Grouping);
        return firstOfGroup != null && firstOfGroup.ExtractedId != profile.ExtractedId;
    }

    /// <summary>
    /// The first failure of the current session starts the group's wait.
    /// </summary>
    public DateTimeOffset? GetFirstUnavailableAtInGroup()
    {
        // default means not yet recorded. The first call stamps the current UTC time, and later
        // calls return that stored moment.
        if (CurrentSession is { } session && session.UnavailableAt == default)
        {
            session.UnavailableAt = DateTimeOffset.UtcNow;
        }

        return CurrentSession?.UnavailableAt;
    }

    public void Logout(bool clearCredentials) => CurrentSession?.Logout(clearCredentials);

    public Task SuspendAsync() => CurrentSession?.SuspendAsync() ?? Task.CompletedTask;

    public void Resume() => CurrentSession?.Resume();

    public void AbortProfileSelection()
    {
        // Only a running selection is cancelled, so an idle source stays usable for the next
        // selection. The flag is cleared and the state pushed either way.
        if (ProfileSelectionOngoing)
        {
            _selection.Cancel();
        }

        ProfileSelectionOngoing = false;
        OnSendCurrentState?.Invoke();
    }

    /// <summary>
    /// Takes effect on the next session StartSessionAsync creates.
    /// </summary>
    public void MarkFailoverPending() => _failoverPending = true;

    public void ClearFailoverJustCompleted() => FailoverJustCompleted = false;

    public void PortalBannerShown() => CurrentSession?.PortalBannerShown();

    /// <summary>
    /// Hands the change and the callback that applies it to the current session. Without a session
    /// it completes at once.
    /// </summary>
    public Task AddProfileConfigurationUserActionAsync(Func<Task> applyProfileConfigurations)
        => CurrentSession?.HandleProfileConfigurationChangedAsync(applyProfileConfigurations) ?? Task.CompletedTask;

    /// <summary>
    /// Aborts the current session's pending profile configuration update actions. Without a session
    /// it completes at once.
    /// </summary>
    public Task RemoveProfileConfigurationUserActionAsync()
        => CurrentSession?.AbortPendingUserActionsAsync(typeof(ProfileConfigurationUpdateConsumable)) ?? Task.CompletedTask;

    private async Task EndSessionAsync(SessionLogic session, bool switchingProfile)
    {
        Log.Info($"Ending the session of {session.Profile.ToLogString()}.");
        if (switchingProfile)
        {
            // Only a switch to another profile raises the switch start. StartSessionAsync raises
            // the finish.
            _sessionCollection.StartProfileSwitch();
        }

        // The session is detached first, so OnSessionChanging subscribers get a null incoming
        // session while the old one is still current. It is disposed only afterwards.
        _sessionCollection.SetCurrentSession(null);
        await session.DisposeAsync().ConfigureAwait(false);
        OnSendCurrentState?.Invoke();
    }

    private async Task<SessionLogic> StartSessionAsync(Profile profile)
    {
        Log.Info($"Starting a session for {profile.ToLogString()}.");
        var secureStorage = _appConfiguration.SecureStorage;
        // Each session gets its own token provider, APIs, action center and factories. It shares
        // only the storage, configuration and services this class holds.
        var tokenProvider = new TokenProvider();
        var deviceClaimsHandler = new DeviceClaimsHandler(_systemInformationProvider);
        var certificateProvider = new CertificateProvider(secureStorage, tokenProvider);
        var controllerApi = new ControllerApi(secureStorage, _systemInformationProvider, certificateProvider, tokenProvider, _setup, deviceClaimsHandler, new OverrideSrcIpProvider(), ControllerConnectionTimeoutSeconds);
        var sessionTelemetry = new SessionTelemetryScope(profile.Name);
        var controllerLoginApi = new ControllerLoginApi(controllerApi, certificateProvider, secureStorage, tokenProvider, false, sessionTelemetry.Signin);
        var actionCenter = new ActionCenter();
        var loginLogicFactory = new LoginLogicFactory(controllerLoginApi, actionCenter, secureStorage, profile.ExtractedId, _appSettings.CryptoKey, profile.CaFingerprint,
            _appConfiguration.PlatformTools.CertificateFolder);
        // Log upload requests from the token provider are fired and forgotten. Only a faulted
        // upload is logged, as a warning.
        tokenProvider.OnSendLogs += logs => _ = controllerApi.UploadLogsAsync(logs.Id, logs.Hostname, logs.LogsPackagePath)
            .ContinueWith(upload => Log.Warn($"Uploading the logs failed: {upload.Exception?.GetBaseException().Message}"), TaskContinuationOptions.OnlyOnFaulted);
        var connectedLogicFactory = new ConnectedLogicFactory(controllerApi, tokenProvider, certificateProvider, deviceClaimsHandler, _logPackageHandler, actionCenter, _systemInformationProvider,
            _appConfiguration.PlatformTools.CertificateFolder);

        var session = await SessionLogic.CreateAsync(actionCenter, profile, tokenProvider, deviceClaimsHandler, loginLogicFactory, connectedLogicFactory,
            _appConfiguration, _versionUpdateLogic, _statusProvider, new SessionDetailsHandler(), certificateProvider, _appSettings.ClientType,
            controllerApi, controllerLoginApi, sessionTelemetry).ConfigureAwait(false);

        // The session becomes current before the failover flag is consumed and before the
        // selection events fire, so handlers already see the new session.
        _sessionCollection.SetCurrentSession(session);
        IsManuallyTriggeredFallback = false;
        // A pending failover attaches to this session. ProcessAsync completes it once the session
        // connects.
        if (_failoverPending)
        {
            _failoverPending = false;
            _failoverSession = session;
        }

        // A profile without an id is not reported as selected.
        if (profile.ExtractedId != null)
        {
            OnProfileSelected?.Invoke(profile.ExtractedId);
        }

        OnFinishProfileSwitch?.Invoke();
        OnSendCurrentState?.Invoke();
        return session;
    }

    /// <summary>
    /// Selecting a profile of a group goes through the group's profiles in order (the next one is
    /// selected while the controller is unreachable) and settles on the first reachable one, on a
    /// profile tried before, when DNS is silent, or when the user aborts.
    /// </summary>
    private async Task<bool> SettlesOnAsync(SessionLogic session)
    {
        // Selection continues only for a profile id not tried in this round and only while not
        // aborted. For example, in group A, B, C with A and B unreachable, A, B and then C are
        // tried; if the selection comes back to A, Add fails and the walk settles on A.
        ProfileSelectionOngoing = _selectionTried.Add(session.Profile.ExtractedId) && !_selection.IsCancellationRequested;
        OnSendCurrentState?.Invoke();
        // Only a false result moves on. Any other result, or an abort during the check, settles on
        // this profile.
        if (ProfileSelectionOngoing && await session.IsControllerReachable(_selection.Token).ConfigureAwait(false) == false && !_selection.IsCancellationRequested)
        {
            // Asks the setup logic for the next selection and skips processing this tick. The
            // session stays current until the next tick compares ids.
            _statusProvider.SetupLogic.RefreshSelectedProfile();
            return false;
        }

        // Settling resets the round: the tried ids are cleared and a fresh source replaces a
        // possibly cancelled one, so the next group selection starts anew.
        ProfileSelectionOngoing = false;
        _selectionTried.Clear();
        _selection = new();
        OnSendCurrentState?.Invoke();
        return true;
    }
}
