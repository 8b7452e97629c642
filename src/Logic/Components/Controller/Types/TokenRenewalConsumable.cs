namespace Shared.Client.Logic.Components.Controller.Types;

using Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// The claims token can only be renewed with the user's sign-in again; the callback runs once the
/// identity provider holds it.
/// </summary>
public class TokenRenewalConsumable : IConsumable
{
    public TokenRenewalConsumable(Action tokenRenewalCompleted)
    {
        TokenRenewalCompleted = tokenRenewalCompleted;
    }

    public Action TokenRenewalCompleted { get; }
}
