namespace Shared.Client.Logic.Components.Controller;

using Shared.Client.Resources;

public static class ControllerOtp
{
    /// <summary>
    /// The text shown when a second factor is rejected: a rejected input names the kind of factor,
    /// anything else is a general failure of the second factor.
    /// </summary>
    public static string GetOtpErrorMessage(bool push, bool fido2, bool showInvalidOtp) =>
        !showInvalidOtp ? I18NHelper.Localize("OtpFailed")
        : push ? I18NHelper.Localize("PushRejected")
        : fido2 ? I18NHelper.Localize("Fido2Rejected")
        : I18NHelper.Localize("InvalidOtp");
}
