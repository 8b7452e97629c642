/*
 * Contract of the action center: it returns the pending prompts, finds one by id, exposes the app
 * shortcut store, and raises events for prompt updates, weblinks, remote sessions, SAML links,
 * state requests, shortcut launches and message-of-the-day confirmations.
 */
namespace Shared.Client.Logic.Components.Ui.Interfaces;

using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui;

public interface IActionCenter
{
    event Func<Task>? OnPendingConsumerActionsUpdatedAsync;

    event WeblinkActivatedDelegate? OnSendWeblink;

    event RemoteSessionActivatedDelegate? OnSendRemoteSession;

    event SamlLinkDelegate? OnSendSamlLink;

    event SendCurrentStateDelegate? OnSendCurrentState;

    event Func<string, string, bool, Task>? OnAppShortcutLaunchedAsync;

    event Action<string>? OnMessageOfTheDayConfirmed;

    AppShortcutStore AppShortcutStore { get; }

    List<IAction> GetPendingConsumerActions();

    IUserAction GetUserActionFromId(string id);

    Task CleanUpAsync();
}
