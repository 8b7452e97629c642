namespace Shared.Client.Logic.Components.Ui;

using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;

public class ActionCenter : IActionCenter
{
    public event Func<Task>? OnPendingConsumerActionsUpdatedAsync;

    public event WeblinkActivatedDelegate? OnSendWeblink;

    public event RemoteSessionActivatedDelegate? OnSendRemoteSession;

    public event SamlLinkDelegate? OnSendSamlLink;

    public event SendCurrentStateDelegate? OnSendCurrentState;

    public event Func<string, string, bool, Task>? OnAppShortcutLaunchedAsync;

    public event Action<string>? OnMessageOfTheDayConfirmed;

    public AppShortcutStore AppShortcutStore { get; set; }

    public List<IAction> GetPendingConsumerActions() => throw new NotImplementedException();

    public IUserAction GetUserActionFromId(string id) => throw new NotImplementedException();

    public Task CleanUpAsync() => throw new NotImplementedException();
}
