namespace Shared.Client.Logic.Components.Ui.ProviderActions;

using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

public class LoginAction : IAction
{
    public ErrorMessage? ErrorMessage { get; set; }

    public void RemoveErrorMessage() => throw new NotImplementedException();
}
