/*
 * Turns consumables and gateway remedies into UserAction prompts, keeps them in a locked list
 * mirrored into the action center, and removes them once answered. Each prompt holds a closure
 * that handles the UI's answer: it checks the answer kind, may switch the prompt to a PIN step,
 * calls the remedy handler or the browser sign-in, and calls DoneAsync on success. Returning true
 * means the answer was taken and false means it did not fit. An ErrorMessageException puts its
 * message on the prompt, which stays pending.
 */
namespace Shared.Client.Logic.Components.UserAction;

using System.Security.Cryptography;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Debug;

/// <summary>
/// The requests for user interaction of a signed-in session (password warning, message of the day,
/// token renewal, second factor, remedies of the gateways ...): each becomes a prompt in the action
/// center, and the UI's answer runs here (at the controller where it needs to) until the prompt is
/// done or withdrawn. Remedies of one group are alternatives: answering one closes them all.
/// </summary>
public class UserActionLifeCycleLogic : IRemedyConsumer
{
    /// <summary>
    /// Every add and remove is passed on here, so the UI sees the same set as _actions.
    /// </summary>
    private readonly ActionCenter _actionCenter;
    private readonly IRemedyActionHandler _remedyActionHandler;
    private readonly ITokenProvider _tokenProvider;
    private readonly LoginData _loginData;
    /// <summary>
    /// Passed to ControllerOtp.TryGetOtp for FIDO2 answers; it may be null.
    /// </summary>
    private readonly string? _keyFolder;
    /// <summary>
    /// The prompts still open. The list is only ever touched under a lock on itself, and iteration
    /// uses the snapshots from Pending().
    /// </summary>
    private readonly List<UserAction> _actions = new();

    /// <param name="keyFolder">Where the security key of FIDO2 answers is kept.</param>
    public UserActionLifeCycleLogic(ActionCenter actionCenter, IRemedyActionHandler remedyActionHandler, ITokenProvider tokenProvider, LoginData loginData, string? keyFolder = null)
    {
        _keyFolder = keyFolder;
        _actionCenter = actionCenter;
        _remedyActionHandler = remedyActionHandler;
        _tokenProvider = tokenProvider;
        _loginData = loginData;
    }

    /// <summary>
    /// Read again on every use, so an answer handled later uses whatever provider the login data
    /// holds at that moment.
    /// </summary>
    private IdentityProvider Provider => _loginData.IdentityProvider;

    /// <summary>
    /// Turns one consumable into a prompt. Every type is logged, but types that are not listed add
    /// nothing.
    /// </summary>
    public async Task ConsumeAsync(IConsumable consumable)
    {
        Log.Debug($"Consuming '{consumable.GetType().Name}'.");
        // For password warnings and profile updates, pending prompts raised by the same consumable
        // type are removed first, so a new one replaces the old.
        if (consumable is PasswordWarningConsumable or ProfileConfigurationUpdateConsumable)
        {
            await RemoveRequestsAsync(consumable.GetType()).ConfigureAwait(false);
        }

        // Gives null for unlisted types, and also when RenewalMfaPromptAsync cannot set up its
        // seed; in both cases no prompt is added.
        var action = consumable switch
        {
            MotdConsumable motd => new UserAction("MessageOfTheDay", motd.MessageOfTheDay, (action, _) =>
            {
                // The confirmation is reported to the action center before the prompt closes.
                _actionCenter.ConfirmMessageOfTheDay(motd.MessageOfTheDay);
                return DoneAsync(action);
            }, consumable),
            PasswordWarningConsumable warning => new PasswordExpirationAction(warning.Message, (action, _) => DoneAsync(action), consumable),
            UnsupportedShortcutConsumable shortcut => new UserAction("UnsupportedShortcut", shortcut.Source, (action, _) => DoneAsync(action), consumable),
            ProfileConfigurationUpdateConsumable update => new UserAction("ProfileConfigurationUpdate", null, async (action, _) =>
            {
                // If applying throws, DoneAsync is never reached and the prompt stays pending.
                await update.ApplyProfileConfiguration().ConfigureAwait(false);
                return await DoneAsync(action).ConfigureAwait(false);
            }, consumable),
            TokenRenewalConsumable renewal => RenewalPrompt(renewal),
            RenewalMfaConsumable mfa => await RenewalMfaPromptAsync(mfa).ConfigureAwait(false),
            _ => null,
        };
        if (action != null)
        {
            await AddAsync(action).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Takes over every consumable of the list and empties it, so none is consumed twice.
    /// </summary>
    public async Task ConsumeAsync(List<IConsumable> consumables)
    {
        foreach (var consumable in consumables)
        {
            await ConsumeAsync(consumable).ConfigureAwait(false);
        }

        // Cleared only after every item has been consumed. If one throws, the list still holds all
        // of them.
        consumables.Clear();
    }

    /// <summary>
    /// A remedy a gateway asks for; one already pending (same action identifier) is not asked again.
    /// </summary>
    public async Task ConsumeAsync(RemedyAction remedyAction, ConsumableProperties consumableProperties)
    {
        // A remedy with a null action identifier is never treated as a duplicate.
        lock (_actions)
        {
            if (remedyAction.ActionIdentifier != null && _actions.Any(action => action.Source is RemedyAction pending && pending.ActionIdentifier == remedyAction.ActionIdentifier))
            {
                return;
            }
        }

        // Message closes on any answer. Reason needs a non-blank reason, which is validated as the
        // OTP value with no seed. Any other answer to it returns false.
        var action = remedyAction switch
        {
            RemedyDisplayMessage => new UserAction("Message", remedyAction.Message, (action, _) => DoneAsync(action), remedyAction, remedyAction.GroupId),
            RemedyReason => new UserAction("Reason", remedyAction.Message, (action, answer) =>
                answer.Kind == UserActionAnswerKind.Reason && !string.IsNullOrWhiteSpace(answer.Text) ? ValidateOtpAsync(action, remedyAction, answer.Text, null) : Task.FromResult(false), remedyAction, remedyAction.GroupId),
            RemedyOtp => await OtpRemedyPromptAsync(remedyAction).ConfigureAwait(false),
            RemedyEnterPassword => await EnterPasswordPromptAsync(remedyAction).ConfigureAwait(false),
            _ => null,
        };
        if (action != null)
        {
            await AddAsync(action).ConfigureAwait(false);
        }
    }

    public async Task RemoveRequestsAsync(Type consumableType)
    {
        // Matches the consumable that raised a prompt or the prompt's own type.
        // PasswordWarningConsumable and PasswordExpirationAction therefore both select the
        // password warning. Removal works on a snapshot, so the list can change during the loop.
        foreach (var action in Pending().Where(action => consumableType.IsInstanceOfType(action.Source) || consumableType.IsInstanceOfType(action)))
        {
            await RemoveAsync(action).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Only logs the result; a null result is logged as none.
    /// </summary>
    public Task TokenRenewalResultAsync(object? result)
    {
        Log.Debug($"Token renewal result: {result ?? "none"}.");
        return Task.CompletedTask;
    }

    public ProviderHandler CreateProviderHandler(IdentityProvider identityProvider) => new(identityProvider);

    /// <summary>
    /// No periodic work; completes at once.
    /// </summary>
    public Task ProcessAsync() => Task.CompletedTask;

    /// <summary>
    /// Withdraws each pending prompt from the action center in turn, working over a snapshot.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        foreach (var action in Pending())
        {
            await RemoveAsync(action).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Asked for while the provider still holds a password, the controller refused that password:
    /// the prompt says so.
    /// </summary>
    private UserAction RenewalPrompt(TokenRenewalConsumable renewal)
    {
        // The prompt type follows the provider kind; any other provider is asked for credentials.
        var type = Provider switch
        {
            CertificateIdentityProvider => "RenewCertificate",
            SamlProvider => "RenewExternal",
            _ => "RenewCredentials",
        };
        return new UserAction(type, Provider.Name, async (action, answer) =>
        {
            // Provider and answer kind are matched together when the answer arrives. A kind that
            // does not fit the provider returns false and leaves the prompt open.
            switch (Provider, answer.Kind)
            {
                case (CredentialProvider provider, UserActionAnswerKind.Password) when !string.IsNullOrEmpty(answer.Text):
                    // Keeps the stored user name, falling back to the claims token's user name;
                    // only the password comes from the answer.
                    provider.Credentials = new Credentials { Username = provider.Credentials?.Username ?? _tokenProvider.ClaimsToken?.Info.Username, Password = answer.Text };
                    break;
                case (CertificateIdentityProvider provider, UserActionAnswerKind.Certificate or UserActionAnswerKind.CertificatePin):
                    var signedData = SignWithCertificate(action, provider, answer, "RenewCertificatePin");
                    // Null means the prompt has become the PIN prompt. True takes the answer
                    // without completing the renewal.
                    if (signedData == null)
                    {
                        return true;
                    }

                    provider.SignedData = signedData;
                    break;
                case (SamlProvider provider, UserActionAnswerKind.External):
                    // Returns at once; the renewal completes in the background once the browser
                    // sign-in yields a SAML response.
                    return SignInThroughBrowser(action, provider, samlResponse =>
                    {
                        provider.SamlResponse = samlResponse;
                        renewal.TokenRenewalCompleted();
                        return DoneAsync(action);
                    });
                default:
                    return false;
            }

            // The renewal is signalled before the prompt is removed.
            renewal.TokenRenewalCompleted();
            return await DoneAsync(action).ConfigureAwait(false);
        }, renewal) { ErrorMessage = Provider is CredentialProvider { Credentials.Password: not null } ? new ErrorMessage(DisplayMessages.InvalidPassword) : null };
    }

    private async Task<UserAction?> RenewalMfaPromptAsync(RenewalMfaConsumable mfa)
    {
        IOtpSeed seed;
        try
        {
            // On one of the listed exceptions, the session is told that authentication expired and
            // no prompt is added. Other exceptions propagate to ConsumeAsync.
            seed = await _remedyActionHandler.InitializeOnBoardingOtpSeedAsync(Provider).ConfigureAwait(false);
        }
        catch (Exception e) when (e is ErrorMessageException or IOException or InvalidOperationException)
        {
            Log.Warn($"The second factor for the renewal could not be set up: {e.Message}");
            mfa.OnAuthenticationExpired();
            return null;
        }

        return new UserAction(SeedPromptType(seed), mfa.OtpMessage, async (action, answer) =>
        {
            // When TryGetOtp yields no code, true is returned without validating, so the answer is
            // taken and the prompt stays pending.
            if (!ControllerOtp.TryGetOtp(action, answer, seed, _keyFolder, "MfaFido2Pin", out var otp))
            {
                return true;
            }

            try
            {
                // The cancel check turns true once the prompt has left the list, for example after
                // DisposeAsync.
                var response = await _remedyActionHandler.ValidateOnBoardingOtpAsync(Provider, seed, otp, () => !IsPending(action)).ConfigureAwait(false);
                // A null response is replaced by an empty one before it is handed on.
                await mfa.OnNewClaimsTokenAsync(response ?? new PostAuthenticationResponse()).ConfigureAwait(false);
            }
            catch (OnBoardingLoginException)
            {
                // The session is told that authentication expired; the prompt still closes below.
                mfa.OnAuthenticationExpired();
            }
            catch (Exception e) when (e is IOException or Shared.Ssl.Exceptions.CertificateInvalidException)
            {
                // Without another collective to take over, the prompt stays to try again.
                if (!await mfa.OnCollectiveFailoverAsync().ConfigureAwait(false))
                {
                    // Wrapping the error lets UserAction.AnswerAsync show it on the prompt and
                    // return false.
                    throw new ErrorMessageException(e.Message);
                }
            }
            catch (Exception e) when (e is Shared.Http.Exceptions.HttpException or ApiVersionIncompatibleException)
            {
                Log.Warn($"The controller refused the second factor: {e.Message}");
                // A refused factor logs the session out; the prompt then closes like the other
                // outcomes.
                mfa.OnLogout();
            }

            // Reached after success, expiry, failover or logout; each of these closes the prompt.
            return await DoneAsync(action).ConfigureAwait(false);
        }, mfa);
    }

    private async Task<UserAction> OtpRemedyPromptAsync(RemedyAction remedy)
    {
        // RemedyProperties must be set for OTP remedies. If seed setup fails, a NoSeed takes its
        // place, which gives the plain Mfa prompt.
        var (succeed, seed) = await _remedyActionHandler.InitializeOtpSeedAsync(Provider, remedy.RemedyProperties!.ProviderId).ConfigureAwait(false);
        seed = succeed ? seed : new NoSeed(null);
        return new UserAction(SeedPromptType(seed), remedy.Message, (action, answer) =>
            ControllerOtp.TryGetOtp(action, answer, seed, _keyFolder, "MfaFido2Pin", out var otp) ? ValidateOtpAsync(action, remedy, otp, seed) : Task.FromResult(true), remedy, remedy.GroupId);
    }

    private async Task<bool> ValidateOtpAsync(UserAction action, RemedyAction remedy, string? otp, IOtpSeed? seed)
    {
        // The request is built from the seed's concrete type. For example, PushOtp(true, 30) gives
        // Push true, SendPassword true, Timeout 30 and State null, while a NoSeed gives all flags
        // false and Timeout 0.
        await _remedyActionHandler.ValidateOtpAsync(Provider, new OtpRequestInformation
        {
            RemedyProperties = remedy.RemedyProperties!,
            Otp = otp,
            State = (seed as RadiusChallenge)?.State,
            SendPassword = seed is PushOtp { SendPassword: true },
            Push = seed is PushOtp,
            FIDO2 = seed is FIDO2Otp,
            Timeout = (seed as OtpSeedWithTimeout)?.Timeout ?? 0,
        }, () => !IsPending(action)).ConfigureAwait(false);
        // Validation errors propagate, so the prompt closes only when the handler call returns.
        return await DoneAsync(action).ConfigureAwait(false);
    }

    private async Task<UserAction?> EnterPasswordPromptAsync(RemedyAction remedy)
    {
        // A remedy without properties, or with an empty or matching provider id, uses the
        // session's provider. Any other id is fetched and turned into a default provider.
        var providerId = remedy.RemedyProperties?.ProviderId ?? Guid.Empty;
        var provider = providerId == Guid.Empty || providerId == Provider.Id
            ? Provider
            : await _remedyActionHandler.FetchIdentityProviderByIdAsync(providerId).ConfigureAwait(false) is { } details ? IdentityProvider.CreateDefaultProviderFromContract(details) : null;
        // If the provider cannot be fetched, no prompt is added.
        if (provider == null)
        {
            Log.Warn($"Identity provider '{providerId}' of the remedy could not be fetched.");
            return null;
        }

        var type = provider switch
        {
            CertificateIdentityProvider => "EnterPasswordCertificate",
            SamlProvider => "EnterPasswordExternal",
            _ => "EnterPassword",
        };
        return new UserAction(type, remedy.Message, async (action, answer) =>
        {
            // Built fresh for each answer, so nothing from an earlier attempt carries over.
            var info = new EnterPasswordInfo { RemedyProperties = remedy.RemedyProperties };
            switch (provider, answer.Kind)
            {
                case (CredentialProvider, UserActionAnswerKind.Password) when !string.IsNullOrEmpty(answer.Text):
                    info.Password = answer.Text;
                    break;
                case (CertificateIdentityProvider certificateProvider, UserActionAnswerKind.Certificate or UserActionAnswerKind.CertificatePin):
                    info.SignedData = SignWithCertificate(action, certificateProvider, answer, "EnterPasswordCertificatePin");
                    // Null means the prompt has switched to the PIN step, so the answer is taken
                    // without validating.
                    if (info.SignedData == null)
                    {
                        return true;
                    }

                    break;
                case (SamlProvider samlProvider, UserActionAnswerKind.External):
                    // The background validation's result is not awaited here; its errors end up in
                    // the prompt's ErrorMessage.
                    return SignInThroughBrowser(action, samlProvider, samlResponse =>
                    {
                        info.SamlToken = samlResponse;
                        return ValidateEnterPasswordAsync(action, info);
                    });
                default:
                    return false;
            }

            return await ValidateEnterPasswordAsync(action, info).ConfigureAwait(false);
        }, remedy, remedy.GroupId);
    }

    private async Task<bool> ValidateEnterPasswordAsync(UserAction action, EnterPasswordInfo info)
    {
        var (succeed, error) = await _remedyActionHandler.ValidateEnterPasswordAsync(info).ConfigureAwait(false);
        // A refusal throws, so the handler's message, or a generic internal error when there is
        // none, appears on the prompt.
        if (!succeed)
        {
            throw new ErrorMessageException(error?.Message ?? DisplayMessages.InternalError);
        }

        return await DoneAsync(action).ConfigureAwait(false);
    }

    /// <summary>
    /// The proof signed with the session's certificate; null when its PIN is asked for first (the
    /// prompt then becomes the PIN prompt). A wrong PIN is forgotten and asked for again.
    /// </summary>
    private string? SignWithCertificate(UserAction action, CertificateIdentityProvider provider, UserActionAnswer answer, string pinType)
    {
        // A provider without a certificate fails the answer with a certificate error.
        var certificate = provider.SecureCertificate ?? throw new ErrorMessageException(DisplayMessages.CertificateFailed);
        if (answer.Kind == UserActionAnswerKind.CertificatePin)
        {
            // The PIN from a PIN answer is set on the certificate before PinRequired is checked.
            certificate.Pin = answer.Text;
        }

        if (certificate.PinRequired)
        {
            // Open keeps the first prompt type in Previous, so back still returns to the original
            // prompt after repeated PIN steps.
            action.Open(pinType);
            return null;
        }

        try
        {
            // Signs for the controller URL, passing on the login data's PIN caching setting.
            return provider.SignProof(_loginData.ControllerUrl.Url, _loginData.PinCaching());
        }
        catch (CryptographicException)
        {
            // A cryptographic failure is treated as a wrong PIN: the PIN is forgotten, the prompt
            // moves to the PIN step and the error shows there.
            certificate.RemoveCertificatePin();
            action.Open(pinType);
            throw new ErrorMessageException(I18NHelper.Localize("InvalidPin"));
        }
    }

    /// <summary>
    /// Sends the browser sign-in link to the UI and completes the prompt with the SAML response in
    /// the background; a failure shows on the prompt.
    /// </summary>
    private bool SignInThroughBrowser(UserAction action, SamlProvider provider, Func<string, Task<bool>> completeAsync)
    {
        // The task is not awaited; every exception is caught inside it, including those from
        // completeAsync.
        _ = Task.Run(async () =>
        {
            try
            {
                // The link goes out through the action center with no instance id, and the sign-in
                // cannot be cancelled.
                var samlResponse = await SamlBrowserSignIn.RunAsync(_loginData.ControllerUrl.Url!, provider.Name, false, link => _actionCenter.SendSamlLink(link, null), CancellationToken.None).ConfigureAwait(false);
                await completeAsync(samlResponse).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Info($"Sign-in through the browser failed: {e.Message}");
                // An ErrorMessageException keeps its own message; any other failure gets the
                // generic SAML error. NotifyUpdatedAsync then lets the UI show it.
                action.ErrorMessage = (e as ErrorMessageException)?.ErrorMessage ?? new ErrorMessage(DisplayMessages.SamlFailed);
                await _actionCenter.NotifyUpdatedAsync().ConfigureAwait(false);
            }
        });
        // True means the answer was taken, before the sign-in has finished.
        return true;
    }

    /// <summary>
    /// Push and FIDO2 seeds get their own prompts; any other seed, including null and NoSeed, gets
    /// the plain code prompt.
    /// </summary>
    private static string SeedPromptType(IOtpSeed? seed) => seed switch
    {
        PushOtp => "MfaPush",
        FIDO2Otp => "MfaFido2",
        _ => "Mfa",
    };

    /// <summary>
    /// The prompt joins the local list before the action center, so the duplicate check and
    /// IsPending see it first.
    /// </summary>
    private async Task AddAsync(UserAction action)
    {
        lock (_actions)
        {
            _actions.Add(action);
        }

        await _actionCenter.AddActionAsync(action).ConfigureAwait(false);
    }

    /// <summary>
    /// The prompt is answered: it goes, with the alternatives of its group.
    /// </summary>
    private async Task<bool> DoneAsync(UserAction action)
    {
        // Removes the answered prompt and, when it has a group, every pending prompt of that
        // group. For example, if three remedies share group g, answering any one removes all
        // three.
        foreach (var done in Pending().Where(other => other == action || (action.GroupId != null && other.GroupId == action.GroupId)))
        {
            await RemoveAsync(done).ConfigureAwait(false);
        }

        return true;
    }

    /// <summary>
    /// A prompt that is not in the list is still sent to the action center for removal.
    /// </summary>
    private async Task RemoveAsync(UserAction action)
    {
        lock (_actions)
        {
            _actions.Remove(action);
        }

        await _actionCenter.RemoveActionAsync(action).ConfigureAwait(false);
    }

    /// <summary>
    /// Serves as the cancel check of controller calls, turning true once the prompt has been
    /// removed.
    /// </summary>
    private bool IsPending(UserAction action)
    {
        lock (_actions)
        {
            return _actions.Contains(action);
        }
    }

    /// <summary>
    /// A copy taken under the lock, so callers can iterate and remove without holding it.
    /// </summary>
    private List<UserAction> Pending()
    {
        lock (_actions)
        {
            return _actions.ToList();
        }
    }
}
