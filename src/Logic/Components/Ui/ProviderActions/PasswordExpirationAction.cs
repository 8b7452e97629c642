namespace Shared.Client.Logic.Components.Ui.ProviderActions;

using Shared.Client.Logic.Components.Ui.Types;

/// <summary>
/// The warning that the password expires soon; confirming it closes it.
/// </summary>
public class PasswordExpirationAction : UserAction
{
    public PasswordExpirationAction(string? text, Func<UserAction, UserActionAnswer, Task<bool>> answerAsync, object source) : base("PasswordExpiration", text, answerAsync, source)
    {
    }
}
