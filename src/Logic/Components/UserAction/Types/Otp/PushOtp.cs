/*
 * Seed for a push second factor: whether a password is sent along, and the timeout.
 */
namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public class PushOtp : OtpSeedWithTimeout
{
    public PushOtp(bool? sendPassword, int? timeout)
    {
        SendPassword = sendPassword;
        Timeout = timeout;
    }

    public bool? SendPassword { get; }
}
