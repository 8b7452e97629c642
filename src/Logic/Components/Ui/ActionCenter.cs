namespace Shared.Client.Logic.Components.Ui;

using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

/// <summary>
/// The pending actions of one session. The session's logics add and remove them on the business
/// loop, while UI calls read them from other threads, so the list is guarded by a lock. Every change
/// raises <see cref="OnPendingConsumerActionsUpdatedAsync"/>, which pushes the state to the UI.
/// </summary>
public class ActionCenter : IActionCenter
{
    private readonly List<IAction> _actions = new();

    public event Func<Task>? OnPendingConsumerActionsUpdatedAsync;

    public event WeblinkActivatedDelegate? OnSendWeblink;

    public event RemoteSessionActivatedDelegate? OnSendRemoteSession;

    public event SamlLinkDelegate? OnSendSamlLink;

    public event SendCurrentStateDelegate? OnSendCurrentState;

    public event Func<string, string, bool, Task>? OnAppShortcutLaunchedAsync;

    public event Action<string>? OnMessageOfTheDayConfirmed;

    public AppShortcutStore AppShortcutStore { get; } = new();

    public List<IAction> GetPendingConsumerActions()
    {
        lock (_actions)
        {
            return _actions.ToList();
        }
    }

    public IUserAction GetUserActionFromId(string id)
    {
        lock (_actions)
        {
            return _actions.OfType<IUserAction>().FirstOrDefault(action => action.Id == id);
        }
    }

    public async Task AddActionAsync(IAction action)
    {
        lock (_actions)
        {
            _actions.Add(action);
        }

        Log.Debug($"Pending action '{action.Type}' ({action.Id}) added.");
        await NotifyUpdatedAsync().ConfigureAwait(false);
    }

    public async Task RemoveActionAsync(IAction action)
    {
        lock (_actions)
        {
            if (!_actions.Remove(action))
            {
                return;
            }
        }

        Log.Debug($"Pending action '{action.Type}' ({action.Id}) removed.");
        await NotifyUpdatedAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The UI shows (or stops showing) the prompt: of a group of alternatives only one is active.
    /// </summary>
    public async Task<bool> SetActiveAsync(string id, bool active)
    {
        if (GetUserActionFromId(id) is not UserAction action)
        {
            return false;
        }

        foreach (var other in GetPendingConsumerActions().OfType<UserAction>().Where(other => active && other.GroupId != null && other.GroupId == action.GroupId))
        {
            other.Active = false;
        }

        action.Active = active;
        await NotifyUpdatedAsync().ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Back from a prompt: to the prompt it was opened from, or out of the active one.
    /// </summary>
    public async Task<bool> BackAsync(string id)
    {
        switch (GetUserActionFromId(id))
        {
            case UserAction { Previous: { } previous } action:
                (action.Type, action.Previous, action.ErrorMessage) = (previous, null, null);
                await NotifyUpdatedAsync().ConfigureAwait(false);
                return true;
            case UserAction { Active: true } action:
                return await SetActiveAsync(action.Id, false).ConfigureAwait(false);
            default:
                return false;
        }
    }

    public void SendSamlLink(string url, Guid? instance) => OnSendSamlLink?.Invoke(url, instance);

    public void SendWeblink(string url) => OnSendWeblink?.Invoke(url);

    public void SendRemoteSession(RemoteSessionLaunchInfo info, Guid? instance) => OnSendRemoteSession?.Invoke(info, instance);

    public Task AppShortcutLaunchedAsync(string uri, string source, bool succeeded) => OnAppShortcutLaunchedAsync?.Invoke(uri, source, succeeded) ?? Task.CompletedTask;

    public void ConfirmMessageOfTheDay(string messageOfTheDay) => OnMessageOfTheDayConfirmed?.Invoke(messageOfTheDay);

    /// <summary>
    /// Tells the UI that a pending action changed (an error, progress).
    /// </summary>
    public Task NotifyUpdatedAsync() => AsyncEvent.InvokeAsync(OnPendingConsumerActionsUpdatedAsync);

    public async Task CleanUpAsync()
    {
        lock (_actions)
        {
            _actions.Clear();
        }

        await NotifyUpdatedAsync().ConfigureAwait(false);
    }
}
