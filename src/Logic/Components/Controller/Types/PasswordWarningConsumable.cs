namespace Shared.Client.Logic.Components.Controller.Types;

using Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// The controller's warning that the password expires soon.
/// </summary>
public class PasswordWarningConsumable : IConsumable
{
    public PasswordWarningConsumable(string message, DateTime? expires)
    {
        Message = message;
        Expires = expires;
    }

    public string Message { get; }

    public DateTime? Expires { get; }
}
