namespace Shared.Client.Logic.Components.Controller.Types;

using Shared.Client.Logic.Components.UserAction.Interfaces;

public class TokenRenewalConsumable : IConsumable
{
    public TokenRenewalConsumable(Action tokenRenewalCompleted)
    {
    }
}
