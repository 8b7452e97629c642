namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public class SecretOtp : IOtpSeed
{
    public SecretOtp(string secret, string? barcode, string otpAuthUrl, string inputType)
    {
    }
}
