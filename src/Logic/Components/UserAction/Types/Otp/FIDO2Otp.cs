/*
 * Second-factor seed for a FIDO2 key: the challenge, and whether this is a registration flow.
 */
namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public class FIDO2Otp : IOtpSeed
{
    public FIDO2Otp(string challenge, bool isRegistrationFlow)
    {
        Challenge = challenge;
        IsRegistrationFlow = isRegistrationFlow;
    }

    public string Challenge { get; }

    public bool IsRegistrationFlow { get; }
}
