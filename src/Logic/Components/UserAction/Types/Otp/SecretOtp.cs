/*
 * Seed for an authenticator secret: the secret, an optional barcode, the otpauth URL and the
 * expected input type.
 */
namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public class SecretOtp : IOtpSeed
{
    public SecretOtp(string secret, string? barcode, string otpAuthUrl, string inputType)
    {
        Secret = secret;
        Barcode = barcode;
        OtpAuthUrl = otpAuthUrl;
        InputType = inputType;
    }

    public string Secret { get; }

    public string? Barcode { get; }

    public string OtpAuthUrl { get; }

    public string InputType { get; }
}
