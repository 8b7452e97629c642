namespace Shared.Client.Logic.Components.Controller;

using System.Security.Cryptography;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Fido2;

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

    /// <summary>
    /// The one-time password of an answer to a second-factor prompt: the code, none for push, or the
    /// answer of the security key (kept in keyFolder) to the FIDO2 challenge. False while the key asks
    /// for its PIN: the prompt becomes pinType. A wrong PIN keeps that prompt with its error.
    /// </summary>
    public static bool TryGetOtp(UserAction action, UserActionAnswer answer, IOtpSeed? seed, string? keyFolder, string pinType, out string? otp)
    {
        otp = answer.Kind == UserActionAnswerKind.Code ? answer.Text : null;
        if (answer.Kind is UserActionAnswerKind.Code or UserActionAnswerKind.Push)
        {
            return true;
        }

        if (answer.Kind is not (UserActionAnswerKind.Fido2 or UserActionAnswerKind.Fido2Pin) || seed is not FIDO2Otp fido2 || keyFolder == null)
        {
            throw new ErrorMessageException(GetOtpErrorMessage(false, true, false));
        }

        var key = new Fido2Key(keyFolder) { Pin = answer.Kind == UserActionAnswerKind.Fido2Pin ? answer.Text ?? "" : null };
        if (key.PinRequired)
        {
            action.Open(pinType);
            return false;
        }

        try
        {
            otp = key.Sign(fido2.Challenge, fido2.IsRegistrationFlow);
            return true;
        }
        catch (CryptographicException)
        {
            action.Open(pinType);
            throw new ErrorMessageException(I18NHelper.Localize("InvalidPin"));
        }
    }
}
