/*
 * Values sent to validate a second factor: the entered code, the RADIUS state, the push and FIDO2
 * flags, and a timeout that is 0 when the seed has none.
 */
namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

using Shared.Client.Logic.Components.UserAction.Types;

public class OtpRequestInformation
{
    public RemedyProperties RemedyProperties { get; set; }

    public string? Otp { get; set; }

    public string? State { get; set; }

    public bool SendPassword { get; set; }

    public bool Push { get; set; }

    public bool FIDO2 { get; set; }

    public int Timeout { get; set; }
}
