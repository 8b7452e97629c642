namespace Shared.Client.Logic.Components.Controller;

public static class ControllerOtp
{
    public static string GetOtpErrorMessage(bool push, bool fido2, bool showInvalidOtp) => throw new NotImplementedException();
}
