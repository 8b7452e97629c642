namespace Shared.Client.Logic.Components.Session;

using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Ui;

public class SessionCollectionLogic
{
    public event SendCurrentStateDelegate? OnSendCurrentState;

    public event Action? OnFinishProfileSwitch;

    public event Action<string>? OnProfileSelected;

    public event SendToastNotificationDelegate? OnSendToastNotification;

    public event SendUiNavigationDelegate? OnSendUiNavigation;

    public event SendOsNotificationDelegate? OnSendOsNotification;

    public bool IsManuallyTriggeredFallback { get; set; }

    public bool ProfileSelectionOngoing { get; set; }

    public bool FailoverJustCompleted { get; set; }

    public bool IsFallbackSession() => throw new NotImplementedException();

    public DateTimeOffset? GetFirstUnavailableAtAtInGroup() => throw new NotImplementedException();

    public void Logout(bool clearCredentials) => throw new NotImplementedException();

    public Task SuspendAsync() => throw new NotImplementedException();

    public void Resume() => throw new NotImplementedException();

    public void AbortProfileSelection() => throw new NotImplementedException();

    public void MarkFailoverPending() => throw new NotImplementedException();

    public void ClearFailoverJustCompleted() => throw new NotImplementedException();

    public void PortalBannerShown() => throw new NotImplementedException();

    public Task AddProfileConfigurationUserActionAsync(Func<Task> applyProfileConfigurations) => throw new NotImplementedException();

    public Task RemoveProfileConfigurationUserActionAsync() => throw new NotImplementedException();
}
