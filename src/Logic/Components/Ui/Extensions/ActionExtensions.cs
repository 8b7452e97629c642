/*
 * Finds the first login action among pending actions, or null when the list has none.
 */
namespace Shared.Client.Logic.Components.Ui.Extensions;

using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

public static class ActionExtensions
{
    public static LoginAction? FindFirstLoginAction(this List<IAction> actions) => actions.OfType<LoginAction>().FirstOrDefault();
}
