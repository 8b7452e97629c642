namespace Shared.Client.Logic.Components.Controller.Types;

using Shared.Client.Logic.Components.UserAction.Interfaces;

public class RenewalMfaConsumable : IConsumable
{
    public RenewalMfaConsumable(string? otpMessage, Func<PostAuthenticationResponse, Task> onNewClaimsTokenAsync, Action onAuthenticationExpired, Action onLogout, Func<Task<bool>> onCollectiveFailoverAsync)
    {
    }
}
