namespace Shared.Client.Logic.Components.Ui;

using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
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
