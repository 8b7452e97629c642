namespace Shared.Client.Logic.Components.Controller.Types;

using Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// The controller asks for a second factor to renew the claims token; the callbacks take the
/// outcome: a new claims token, the first factor expired, sign-out, collective failover.
/// </summary>
public class RenewalMfaConsumable : IConsumable
{
    public RenewalMfaConsumable(string? otpMessage, Func<PostAuthenticationResponse, Task> onNewClaimsTokenAsync, Action onAuthenticationExpired, Action onLogout, Func<Task<bool>> onCollectiveFailoverAsync)
    {
        OtpMessage = otpMessage;
        OnNewClaimsTokenAsync = onNewClaimsTokenAsync;
        OnAuthenticationExpired = onAuthenticationExpired;
        OnLogout = onLogout;
        OnCollectiveFailoverAsync = onCollectiveFailoverAsync;
    }

    public string? OtpMessage { get; }

    public Func<PostAuthenticationResponse, Task> OnNewClaimsTokenAsync { get; }

    public Action OnAuthenticationExpired { get; }

    public Action OnLogout { get; }

    public Func<Task<bool>> OnCollectiveFailoverAsync { get; }
}
