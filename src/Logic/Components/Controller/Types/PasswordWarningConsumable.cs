namespace Shared.Client.Logic.Components.Controller.Types;

using Shared.Client.Logic.Components.UserAction.Interfaces;

public class PasswordWarningConsumable : IConsumable
{
    public PasswordWarningConsumable(string message, DateTime? expires)
    {
    }
}
