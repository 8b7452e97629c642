/*
 * Converts the controller's OTP initialization response into an IOtpSeed variant chosen by its
 * Type string, checking the fields each variant needs. Secret, RadiusChallenge, Push and Fido2 map
 * to their own seed classes. Any other type, including null, yields a NoSeed carrying only the
 * input type. A null response or a missing required field throws InvalidDataException, so callers
 * get either a seed or an exception.
 */
using System.Threading;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;

namespace Shared.Client.Logic.Components.Controller
{
    public static class OtpSeedContractExtension
    {
        public static IOtpSeed ToSeed(this OtpInitializationResponseContract otpInitializationResponseContract)
        {
            if (otpInitializationResponseContract == null)
            {
                throw new InvalidDataException("OTP initialization response is null.");
            }

            // The match is case-sensitive; for example a Type of "secret" matches no case and
            // falls through to NoSeed.
            switch (otpInitializationResponseContract.Type)
            {
                case "Secret":
                    // Barcode is not checked and may be passed on as null.
                    if (
                        otpInitializationResponseContract.Secret == null ||
                        otpInitializationResponseContract.OtpAuthUrl == null ||
                        otpInitializationResponseContract.InputType == null
                    )
                    {
                        throw new InvalidDataException("Missing required Secret OTP fields.");
                    }

                    {
                        Log.Info("New OTP Secret is received.");
                        return new SecretOtp(
                            otpInitializationResponseContract.Secret,
                            otpInitializationResponseContract.Barcode,
                            otpInitializationResponseContract.OtpAuthUrl,
                            otpInitializationResponseContract.InputType
                        );
                    }

                case "RadiusChallenge":
                    // Only InputType is required; ResponseMessage, State and Timeout are passed
                    // through unchecked.
                    if (otpInitializationResponseContract.InputType == null)
                    {
                        throw new InvalidDataException("Missing required Radius Challenge fields.");
                    }

                    {
                        Log.Info($"Radius Challenge received. Message: {otpInitializationResponseContract.ResponseMessage}");
                        return new RadiusChallenge(
                            otpInitializationResponseContract.ResponseMessage,
                            otpInitializationResponseContract.State,
                            otpInitializationResponseContract.Timeout,
                            otpInitializationResponseContract.InputType
                        );
                    }

                case "Push":
                    Log.Info("Push OTP received.");
                    // Push has no required fields, so SendPassword and Timeout are passed on
                    // without any check.
                    return new PushOtp(otpInitializationResponseContract.SendPassword,otpInitializationResponseContract.Timeout);

                case "Fido2":
                    // Only the challenge is required; IsRegistrationFlow is passed through as
                    // received.
                    if (otpInitializationResponseContract.Challenge == null)
                    {
                        throw new InvalidDataException("Missing FIDO2 challenge.");
                    }

                    {
                        Log.Info("FIDO2 OTP received.");
                        return new FIDO2Otp(otpInitializationResponseContract.Challenge, otpInitializationResponseContract.IsRegistrationFlow);
                    }
                // Any unmatched Type, including null, ends here; InputType is passed on without a
                // null check, unlike in the Secret and RadiusChallenge cases.
                default:
                    Log.Info("OTP seed is already initialized for this user.");
                    return new NoSeed(otpInitializationResponseContract.InputType);
            }
        }
    }
}
