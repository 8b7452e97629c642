/*
 * Exposes the UI-facing remote methods of a live app session as public methods on a handshake base
 * class. Each method logs the call, may reject it for web clients, wraps its arguments in a
 * contract object, and passes that object to a contract-logic class run through the shared
 * EmpowerIncomingContractLogic. Whatever ContractResponseAsync returns is handed straight back as
 * the method's result, so the remote caller receives that response object. Logout, suspend, resume
 * and quit go to their own methods on the incoming logic, while readiness, log saving and banner
 * state go to the StatusProvider inherited from the base. Web restrictions depend on the isWeb
 * flag captured at construction and enforced by NotAllowedOnWeb, which throws before any contract
 * is built.
 */
using System.Threading.Tasks;
using System;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower;

/// <summary>
/// The public lower-camel-case method names, with an Async suffix on the task-returning ones, are
/// the surface the remote side invokes. Renaming one changes the name callers must use.
/// </summary>
public class EmpowerRpcService : View.EmpowerRpcServiceHandshake
{
    /// <summary>
    /// Shared dispatcher that runs every contract-logic object built below and owns the logout,
    /// suspend, resume and shutdown operations.
    /// </summary>
    private readonly EmpowerIncomingContractLogic incomingContractLogic;
    /// <summary>
    /// When true, every method that calls NotAllowedOnWeb throws instead of dispatching. It is
    /// fixed for the lifetime of the instance.
    /// </summary>
    private readonly bool isWeb;
    /// <summary>
    /// Identifies this live app instance. It is copied into the SAML login, switch-user and
    /// app-triggered contracts so the logic can tell which instance made the request.
    /// </summary>
    private readonly Guid liveAppInstance;
    /// <summary>
    /// The StatusProvider goes to the base class and is reached here through its StatusProvider
    /// property. The other three arguments are stored as-is, with no null checks.
    /// </summary>
    public EmpowerRpcService(StatusProvider statusProvider, EmpowerIncomingContractLogic incomingContractLogic, bool isWeb, Guid liveAppInstance) : base(statusProvider)
    {
        this.incomingContractLogic = incomingContractLogic;
        this.isWeb = isWeb;
        this.liveAppInstance = liveAppInstance;
    }

    /// <summary>
    /// Readiness must finish before the login error is cleared, because the web check reads
    /// AppSettings from the same StatusProvider that ReadyAsync has just been given the parameters
    /// for.
    /// </summary>
    public async Task readyAsync(bool autoLogin = true, string? storedSettingsBlob = null)
    {
        // AutoLogin and the optional stored settings blob are forwarded unchanged. A null blob is
        // passed through as null.
        await StatusProvider.ReadyAsync(new ReadyParams
        {
            AutoLogin = autoLogin,
            StoredSettingsBlob = storedSettingsBlob
        }).ConfigureAwait(false);

        // This branch checks the client type in the app settings, not the isWeb constructor flag.
        // Only the Web client type gets a login error cleared automatically after ready.
        if (StatusProvider.AppSettings.ClientType == DeviceClaims.ClientType.Web)
        {
            // Uses the same logic as removeLoginErrorAsync, with an empty RespondGenericContract
            // and no id. The result is discarded because readyAsync returns a plain Task.
            await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RemoveLoginErrorContractLogic(new RespondGenericContract()))
                .ConfigureAwait(false);
        }
    }

    public async Task<object?> setProfileAsync(string? profile)
    {
        Debug.Log.Debug($"setProfile to '{profile}'");
        // The profile may be null, and it is placed in the contract without validation. Any
        // handling of null or empty names is left to SetProfileContractLogic.
        return await incomingContractLogic.ContractResponseAsync<SetProfileContract>(new SetProfileContractLogic(new SetProfileContract
        {
            Profile = profile
        })).ConfigureAwait(false);
    }

    public async Task<object?> removeProfileAsync(string? profile)
    {
        Debug.Log.Debug($"removeProfile '{profile}'");
        // Called before the contract is created, so on web nothing reaches the incoming logic and
        // the caller gets a remote invocation error.
        NotAllowedOnWeb(nameof(removeProfileAsync));
        // Reuses SetProfileContract as the carrier of the profile name. The different logic class
        // is what turns this into a removal.
        return await incomingContractLogic.ContractResponseAsync<SetProfileContract>(new RemoveProfileContractLogic(new SetProfileContract
        {
            Profile = profile
        })).ConfigureAwait(false);
    }

    public async Task<object?> setAutoStartAsync(bool autoStart)
    {
        Debug.Log.Debug($"SetAutoStart to '{autoStart}'");
        // Auto start is a desktop-only setting, so web callers are rejected here.
        NotAllowedOnWeb(nameof(setAutoStartAsync));
        return await incomingContractLogic.ContractResponseAsync<SetAutoStartContract>(new SetAutoStartContractLogic(
            new SetAutoStartContract
            {
                AutoStart = autoStart
            })).ConfigureAwait(false);
    }

    public async Task<object?> setAutoSamlAsync(bool autoSaml)
    {
        Debug.Log.Debug($"SetAutoSaml to '{autoSaml}'");
        // Unlike auto start and PIN caching, this setting carries no web restriction and is
        // accepted from any client.
        return await incomingContractLogic.ContractResponseAsync<SetAutoSamlContract>(new SetAutoSamlContractLogic(
            new SetAutoSamlContract
            {
                AutoSaml = autoSaml
            })).ConfigureAwait(false);
    }

    public async Task<object?> setPinCachingAsync(bool pinCaching)
    {
        Debug.Log.Debug($"SetPinCaching to '{pinCaching}'");
        // Web callers are rejected before the PIN caching logic is constructed.
        NotAllowedOnWeb(nameof(setPinCachingAsync));
        return await incomingContractLogic.ContractResponseAsync<SetPinCachingContract>(new SetPinCachingContractLogic(
            new SetPinCachingContract
            {
                PinCaching = pinCaching
            })).ConfigureAwait(false);
    }

    public async Task<object?> verifyUserApprovalAsync(string? unused = null)
    {
        Debug.Log.Debug($"VerifyUserApproval");
        // The contract is sent with no fields set. The logic class alone decides what approval to
        // verify.
        return await incomingContractLogic.ContractResponseAsync<VerifyUserApprovalContract>(new VerifyUserApprovalContractLogic(
            new VerifyUserApprovalContract
            {
            })).ConfigureAwait(false);
    }

    public async Task<object?> setProvidedUrlAsync(string url)
    {
        Debug.Log.Debug($"SetProvidedUrl with '{url}'");
        // Web callers are rejected first. Only Url is set, so AutoLogin keeps the contract's
        // default value, and the request goes through the same SetMimeUrlContractLogic that
        // setMimeUrlAsync uses.
        NotAllowedOnWeb(nameof(setProvidedUrlAsync));
        return await incomingContractLogic.ContractResponseAsync<UrlContract>(new SetMimeUrlContractLogic(
            new UrlContract
            {
                Url = url
            })).ConfigureAwait(false);
    }

    public async Task<object?> validateUrlAsync(string url)
    {
        Debug.Log.Debug($"ValidateUrl with '{url}'");
        // Web callers are rejected before validation. The URL string is passed unchanged, so
        // checking its format is left to ValidateUrlContractLogic.
        NotAllowedOnWeb(nameof(validateUrlAsync));
        return await incomingContractLogic.ContractResponseAsync<UrlContract>(new ValidateUrlContractLogic(
            new UrlContract
            {
                Url = url
            })).ConfigureAwait(false);
    }

    public async Task<object?> setMimeUrlAsync(string url, bool autoLogin)
    {
        Debug.Log.Debug($"SetMimeUrl with '{url}', autoLogin: {autoLogin}");
        NotAllowedOnWeb(nameof(setMimeUrlAsync));
        // Differs from setProvidedUrlAsync only in passing the caller's autoLogin flag along with
        // the URL.
        return await incomingContractLogic.ContractResponseAsync<UrlContract>(new SetMimeUrlContractLogic(
            new UrlContract
            {
                Url = url,
                AutoLogin = autoLogin
            })).ConfigureAwait(false);
    }

    public async Task<object?> setLocaleAsync(string? locale)
    {
        Debug.Log.Debug($"setLocale to '{locale}'");
        // A null locale is passed through in the contract unchanged.
        return await incomingContractLogic.ContractResponseAsync<SetLocaleContract>(new SetLocaleContractLogic(
            new SetLocaleContract
            {
                Locale = locale
            })).ConfigureAwait(false);
    }

    public async Task<object?> loginCredentialsAsync(string username, string password, bool rememberMe = false, bool useStoredCredentials = false)
    {
        // Only the username is written to the debug log. The password goes into the contract
        // alone.
        Debug.Log.Debug($"LoginCredentials with username '{username}'");
        // The crypto key is read from AppSettings at call time and handed to the logic together
        // with the credentials. The logic therefore sees whatever key the settings hold at the
        // moment of the call.
        return await incomingContractLogic.ContractResponseAsync<LoginCredentialsContract>(
            new LoginCredentialsContractLogic(
                new LoginCredentialsContract
                {
                    Username = username,
                    Password = password,
                    RememberMe = rememberMe,
                    UseStoredCredentials = useStoredCredentials
                }, StatusProvider.AppSettings.CryptoKey)
        ).ConfigureAwait(false);
    }

    public async Task<object?> loginSamlAsync(string? useCustomBrowser = null)
    {
        Debug.Log.Debug($"LoginSaml");
        // The contract carries this instance's id so the SAML flow can be tied back to the live
        // app that started it.
        return await incomingContractLogic.ContractResponseAsync<LoginSamlContract>(new LoginSamlContractLogic(
            new LoginSamlContract
            {
                LiveAppInstance = liveAppInstance
            })
        ).ConfigureAwait(false);
    }

    public async Task<object?> switchUserExternalAsync(string? unused = null)
    {
        Debug.Log.Debug($"SwitchUserExternal");
        // Runs the same SAML logic as loginSamlAsync, with SwitchUser set to true, which is the
        // only difference between the two calls.
        return await incomingContractLogic.ContractResponseAsync<LoginSamlContract>(new LoginSamlContractLogic(
            new LoginSamlContract
            {
                SwitchUser = true,
                LiveAppInstance = liveAppInstance
            })
        ).ConfigureAwait(false);
    }

    public async Task<object?> loginCertificateAsync(string thumbprint)
    {
        Debug.Log.Debug($"LoginCertificate");
        // Sends only the thumbprint. The PIN, if one is required, arrives later through
        // loginCertificatePinAsync on the same contract type.
        return await incomingContractLogic.ContractResponseAsync<LoginCertificateContract>(
            new LoginCertificateContractLogic(new LoginCertificateContract
            {
                Thumbprint = thumbprint,
            })
        ).ConfigureAwait(false);
    }

    public async Task<object?> loginCertificatePinAsync(string pin)
    {
        Debug.Log.Debug($"LoginCertificatePin");
        // PIN entry and PIN cancellation share LoginCertificatePinContractLogic. This call sets
        // Pin and leaves CancelPin false.
        return await incomingContractLogic.ContractResponseAsync<LoginCertificateContract>(
            new LoginCertificatePinContractLogic(new LoginCertificateContract
            {
                Pin = pin
            })
        ).ConfigureAwait(false);
    }

    public async Task<object?> loginCertificatePinCancelAsync(string? dummy = null)
    {
        Debug.Log.Debug("LoginCertificatePinCancel");
        // Same logic class as PIN entry, with CancelPin set to true and Pin left unset.
        return await incomingContractLogic.ContractResponseAsync<LoginCertificateContract>(
            new LoginCertificatePinContractLogic(new LoginCertificateContract
            {
                CancelPin = true
            })
        ).ConfigureAwait(false);
    }

    public async Task<object?> loginCertificateRefreshAsync(string? unused = null)
    {
        Debug.Log.Debug($"loginCertificateRefresh");
        // A separate logic class handles the refresh, and it receives a contract with only Refresh
        // set.
        return await incomingContractLogic.ContractResponseAsync<LoginCertificateContract>(
            new LoginCertificateRefreshContractLogic(new LoginCertificateContract
            {
                Refresh = true
            })
        ).ConfigureAwait(false);
    }

    public async Task<object?> loginMfaCodeAsync(string pin)
    {
        Debug.Log.Debug($"LoginMfaCode");
        // The code is carried in the contract's Pin field.
        return await incomingContractLogic.ContractResponseAsync<LoginMfaCodeContract>(
            new LoginMfaCodeContractLogic(new LoginMfaCodeContract
            {
                Pin = pin
            })
        ).ConfigureAwait(false);
    }

    public async Task<object?> loginMfaFido2Async(string? unused = null)
    {
        Debug.Log.Debug($"LoginMfaFido2");
        // An empty contract is sent, since the FIDO2 step takes no input from the UI at this
        // point.
        return await incomingContractLogic.ContractResponseAsync<EmptyContract>(
            new LoginMfaFido2ContractLogic(new EmptyContract())
        ).ConfigureAwait(false);
    }

    public async Task<object?> loginMfaFido2PinAsync(string pin)
    {
        Debug.Log.Debug($"LoginMFaFido2Pin");
        // Reuses LoginMfaCodeContract to carry the FIDO2 PIN, but runs a FIDO2-specific logic
        // class.
        return await incomingContractLogic.ContractResponseAsync<LoginMfaCodeContract>(
            new LoginMfaFido2PinContractLogic(new LoginMfaCodeContract
            {
                Pin = pin
            })
        ).ConfigureAwait(false);
    }

    public async Task<object?> loginMfaPushAsync(string? unused = null)
    {
        Debug.Log.Debug($"LoginMfaPush");
        // Sends an empty contract to start the push approval step.
        return await incomingContractLogic.ContractResponseAsync<EmptyContract>(
            new LoginMfaPushContractLogic(new EmptyContract())
        ).ConfigureAwait(false);
    }

    public async Task<object?> removeLoginErrorAsync(string? unused = null)
    {
        Debug.Log.Debug($"removeLoginError");
        // The same operation readyAsync performs automatically for Web client types. Here it can
        // be triggered explicitly and its response is returned.
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(
            new RemoveLoginErrorContractLogic(new RespondGenericContract())
        ).ConfigureAwait(false);
    }

    public async Task<object?> abortProfileSelectionAsync(string? unused = null)
    {
        Debug.Log.Debug($"AbortProfileSelection");
        return await incomingContractLogic.ContractResponseAsync<EmptyContract>(
            new AbortProfileSelectionContractLogic(new EmptyContract())
        ).ConfigureAwait(false);
    }

    public async Task<object?> cancelAutoLoginAsync(string? unused = null)
    {
        Debug.Log.Debug($"CancelAutoLogin");
        return await incomingContractLogic.ContractResponseAsync<EmptyContract>(
            new CancelAutoLoginContractLogic(new EmptyContract())
        ).ConfigureAwait(false);
    }

    public async Task<object?> cancelLoginAsync(string? unused = null)
    {
        Debug.Log.Debug($"CancelLogin");
        return await incomingContractLogic.ContractResponseAsync<EmptyContract>(
            new CancelLoginContractLogic(new EmptyContract())
        ).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs synchronously on the incoming logic and returns nothing to the caller. It has no web
    /// restriction.
    /// </summary>
    public void logout(string? unused = null)
    {
        Debug.Log.Debug($"Logout");
        incomingContractLogic.Logout();
    }

    public async Task suspendAsync(string? unused = null)
    {
        Debug.Log.Debug($"Suspend");
        // Rejected on web before the incoming logic is asked to suspend.
        NotAllowedOnWeb(nameof(suspendAsync));
        await incomingContractLogic.SuspendAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Synchronous counterpart to suspendAsync, with the same web restriction.
    /// </summary>
    public void resume(string? unused = null)
    {
        Debug.Log.Debug($"Resume");
        NotAllowedOnWeb(nameof(resume));
        incomingContractLogic.Resume();
    }

    public void quit(string? unused = null)
    {
        // Logged at Info level rather than Debug, so shutdown requests also show up in logs that
        // leave out debug output.
        Debug.Log.Info("Quit request received from UI.");
        // Web callers cannot shut the client down, and the exception is thrown before Shutdown is
        // reached.
        NotAllowedOnWeb(nameof(quit));
        incomingContractLogic.Shutdown();
    }

    public async Task<object?> respondMotdAsync(string id)
    {
        // String concatenation means a null id is logged as empty text. The id is passed to the
        // logic unchanged.
        Debug.Log.Debug("respondMotd with id: " + id);
        return await incomingContractLogic.ContractResponseAsync<MessageOfTheDayContract>(
            new RespondMotdContractLogic(new MessageOfTheDayContract
            {
                Id = id
            })
        ).ConfigureAwait(false);
    }

    public async Task<object?> respondUnsupportedShortcutAsync(string id)
    {
        Debug.Log.Debug("respondUnsupportedShortcut with id: " + id);
        // Only the id is set on the generic contract. The logic class decides which pending
        // shortcut prompt it answers.
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(
            new RespondUnsupportedShortcutContractLogic(new RespondGenericContract
            {
                Id = id
            })
        ).ConfigureAwait(false);
    }

    public async Task<object?> activateUserActionAsync(string id)
    {
        Debug.Log.Debug("activateUserAction with id: " + id);
        // Activation and deactivation share UserActionContract and differ only in the logic class
        // used.
        return await incomingContractLogic.ContractResponseAsync<UserActionContract>(
            new ActivateActionContractLogic(new UserActionContract
            {
                Id = id
            })
        ).ConfigureAwait(false);
    }

    public async Task<object?> deactivateUserActionAsync(string id)
    {
        Debug.Log.Debug("deactivateUserAction with id: " + id);
        // Same contract shape as activateUserActionAsync, run through
        // DeactivateActionContractLogic.
        return await incomingContractLogic.ContractResponseAsync<UserActionContract>(
            new DeactivateActionContractLogic(new UserActionContract
            {
                Id = id
            })
        ).ConfigureAwait(false);
    }

    public async Task<object?> respondMessageAsync(string id)
    {
        Debug.Log.Debug("RespondMessage with id: " + id);
        // Answers a pending message identified by id through a generic contract.
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(
            new RespondMessageContractLogic(new RespondGenericContract
            {
                Id = id
            })
        ).ConfigureAwait(false);
    }

    public async Task<object?> respondReasonAsync(string id, string reason)
    {
        // The reason text is written to the debug log in full together with the id.
        Debug.Log.Debug("RespondReason with id:" + id + " and reason: " + reason);
        return await incomingContractLogic.ContractResponseAsync<RespondReasonContract>(
            new RespondReasonContractLogic(new RespondReasonContract
            {
                Id = id,
                Reason = reason
            })
        ).ConfigureAwait(false);
    }

    public async Task<object?> respondRenewCredentialsAsync(string id, string? password)
    {
        Debug.Log.Debug("RespondRenewCredentials with id: " + id);
        // The password may be null. The contract carries it as given and the logic decides how to
        // treat a missing value.
        return await incomingContractLogic.ContractResponseAsync<RespondCredentialsContract>(
            new RespondRenewCredentialsContractLogic(new RespondCredentialsContract
            {
                Id = id,
                Password = password
            })
        ).ConfigureAwait(false);
    }

    public async Task<object?> respondRenewCertificateAsync(string id)
    {
        Debug.Log.Debug("RespondRenewCertificate with id: " + id);
        // Only the id is sent. The certificate PIN, if needed, goes through
        // respondRenewCertificatePinAsync.
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(
            new RespondRenewCertificateContractLogic(new RespondGenericContract
            {
                Id = id
            })
        ).ConfigureAwait(false);
    }

    public async Task<object?> respondRenewCertificatePinAsync(string id, string? pin)
    {
        Debug.Log.Debug("RespondRenewCertificatePin with id: " + id);
        // The PIN may be null and is passed through with the id.
        return await incomingContractLogic.ContractResponseAsync<RespondCertificatePinContract>(
            new RespondRenewCertificatePinContractLogic(new RespondCertificatePinContract
            {
                Id = id,
                Pin = pin
            })
        ).ConfigureAwait(false);
    }

    public async Task<object?> respondRenewExternalAsync(string id)
    {
        Debug.Log.Debug("RespondRenewExternal with id: " + id);
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(
            new RespondRenewExternalContractLogic(new RespondGenericContract
            {
                Id = id
            })
        ).ConfigureAwait(false);
    }

    public async Task<object?> respondMfaCodeAsync(string id, string pin)
    {
        Debug.Log.Debug("RespondMfaCode with id: " + id);
        // The code travels in the contract's Pin field alongside the id of the pending request.
        return await incomingContractLogic.ContractResponseAsync<RespondMfaContract>(
            new RespondMfaContractLogic(new RespondMfaContract
            {
                Id = id,
                Pin = pin
            })
        ).ConfigureAwait(false);
    }

    public async Task<object?> respondMfaFido2Async(string id)
    {
        Debug.Log.Debug("RespondMfaFido2 with id: " + id);
        // Only the id is sent to start the FIDO2 step for that pending request.
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(
            new RespondMfaFido2ContractLogic(new RespondGenericContract
            {
                Id = id
            })
        ).ConfigureAwait(false);
    }

    public async Task<object?> respondMfaFido2PinAsync(string id, string pin)
    {
        Debug.Log.Debug("RespondMfaFido2Pin with id: " + id);
        // Same contract type as respondMfaCodeAsync, run through the FIDO2 PIN logic class.
        return await incomingContractLogic.ContractResponseAsync<RespondMfaContract>(
            new RespondMfaFido2PinContractLogic(new RespondMfaContract
            {
                Id = id,
                Pin = pin
            })
        ).ConfigureAwait(false);
    }

    public async Task<object?> respondMfaPushAsync(string id)
    {
        Debug.Log.Debug("RespondMfaPush with id: " + id);
        // Uses UserActionContract rather than the generic contract, with only the id set.
        return await incomingContractLogic.ContractResponseAsync<UserActionContract>(
            new RespondMfaPushContractLogic(new UserActionContract
            {
                Id = id
            })
        ).ConfigureAwait(false);
    }

    public async Task<object?> respondEnterPasswordAsync(string id, string? password)
    {
        Debug.Log.Debug("respondEnterPassword with id: " + id);
        // Same contract shape as respondRenewCredentialsAsync, run through a different logic
        // class. The password may be null.
        return await incomingContractLogic.ContractResponseAsync<RespondCredentialsContract>(
            new RespondEnterPasswordContractLogic(new RespondCredentialsContract
            {
                Id = id,
                Password = password
            })
        ).ConfigureAwait(false);
    }

    public async Task<object?> respondEnterPasswordCertificateAsync(string id)
    {
        Debug.Log.Debug("respondEnterPasswordCertificate with id: " + id);
        // Overload that takes only an id. The overload that takes a PIN uses a different logic
        // class and contract type.
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(
            new RespondEnterPasswordCertificateContractLogic(new RespondGenericContract
            {
                Id = id
            })
        ).ConfigureAwait(false);
    }

    public async Task<object?> respondEnterPasswordCertificateAsync(string id, string? pin)
    {
        Debug.Log.Debug("respondEnterPasswordCertificate with id: " + id);
        // Overload selected when a PIN argument is supplied. It logs the same message as the
        // id-only overload, so the two cannot be told apart in the log.
        return await incomingContractLogic.ContractResponseAsync<RespondCertificatePinContract>(
            new RespondEnterPasswordCertificatePinContractLogic(new RespondCertificatePinContract
            {
                Id = id,
                Pin = pin
            })
        ).ConfigureAwait(false);
    }

    public async Task<object?> respondEnterPasswordExternalAsync(string id)
    {
        Debug.Log.Debug("respondEnterPasswordExternal with id:" + id);
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(
            new RespondEnterPasswordExternalContractLogic(new RespondGenericContract
            {
                Id = id
            })
        ).ConfigureAwait(false);
    }

    public async Task<object?> respondReconnectFallbackProfileAsync()
    {
        Debug.Log.Debug("respondReconnectFallbackProfile");
        // Takes no arguments and sends an empty generic contract, with no id.
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(
            new RespondReconnectFallbackProfileContractLogic(new RespondGenericContract())
        ).ConfigureAwait(false);
    }

    public async Task<object?> respondCancelReconnectFallbackProfileAsync()
    {
        Debug.Log.Debug("respondCancelReconnectFallbackProfile");
        // Same empty contract as the accept case, run through the cancel logic class.
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(
            new RespondReconnectFallbackProfileCancelContractLogic(new RespondGenericContract())
        ).ConfigureAwait(false);
    }

    public async Task<object?> respondClientUpdateAsync(string? unused = null)
    {
        Debug.Log.Debug("respondClientUpdate");
        // An empty contract is sent, so the logic class decides what client update to act on.
        return await incomingContractLogic.ContractResponseAsync<EmptyContract>(
            new RespondClientUpdateContractLogic(new EmptyContract())
        ).ConfigureAwait(false);
    }

    public async Task<object?> respondProfileConfigurationUpdateAsync(string id)
    {
        Debug.Log.Debug("respondProfileConfigurationUpdate");
        // The id is placed in the contract, but it is not included in the log line.
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(
            new RespondProfileConfigurationUpdateContractLogic(new RespondGenericContract
            {
                Id = id
            })
        ).ConfigureAwait(false);
    }

    public async Task<object?> triggerUserActionBackAsync(string id)
    {
        Debug.Log.Debug("respondUserActionBack");
        // The method name, the log text and the logic class name all differ. The log text matches
        // the logic class.
        return await incomingContractLogic.ContractResponseAsync<RespondGenericContract>(
            new RespondUserActionBackContractLogic(new RespondGenericContract
            {
                Id = id
            })
        ).ConfigureAwait(false);
    }

    public async Task<object?> appTriggeredAsync(string id)
    {
        Debug.Log.Debug("appTriggered with id: " + id);
        // The live app instance id is attached so the logic knows which instance the app was
        // triggered from.
        return await incomingContractLogic.ContractResponseAsync<AppTriggeredContract>(
            new AppTriggeredContractLogic(new AppTriggeredContract
            {
                Id = id,
                LiveAppInstance = liveAppInstance
            })
        ).ConfigureAwait(false);
    }

    public async Task<object?> appCancelledAsync(string? id = null)
    {
        Debug.Log.Debug("respondAppCancelled with id: " + id);
        // The id is optional here, so the contract may carry null. In that case the log line ends
        // with empty text.
        return await incomingContractLogic.ContractResponseAsync<AppCancelledContract>(
            new AppCancelledContractLogic(new AppCancelledContract
            {
                Id = id
            })
        ).ConfigureAwait(false);
    }

    public async Task<string?> saveLogs(string? unused = null)
    {
        Debug.Log.Debug("saveLogs");
        // Goes straight to the StatusProvider, not through the contract logic, and returns its
        // string result (which may be null) unchanged.
        return await StatusProvider.SaveLogsAsync().ConfigureAwait(false);
    }

    public async Task<object?> getEntitlementsAsync(string? unused = null)
    {
        Debug.Log.Debug("getEntitlements");
        // Requests entitlements with an empty contract and returns the logic's response.
        return await incomingContractLogic.ContractResponseAsync<EmptyContract>(
            new GetEntitlementsContractLogic(new EmptyContract())
        ).ConfigureAwait(false);
    }

    public async Task<object?> systemInformationAsync(string locale, string os, string deviceId, BrowserInformation browser, string host)
    {
        // The browser details and host are passed along but not logged.
        Debug.Log.Debug($"systemInformation with locale {locale}, os {os}, deviceId {deviceId}");
        // All five values are copied into the contract without validation. The browser information
        // object is placed in the contract as received.
        return await incomingContractLogic.ContractResponseAsync<SetSystemInformationContract>(
            new SetSystemInformationContractLogic(
                new SetSystemInformationContract
                {
                    Locale = locale,
                    Os = os,
                    DeviceId = deviceId,
                    Browser = browser,
                    Host = host
                })
        ).ConfigureAwait(false);
    }

    /// <summary>
    /// Synchronous notification with no return value. It only records the banner state on the
    /// StatusProvider.
    /// </summary>
    public void portalBannerShown()
    {
        Debug.Log.Debug("Portal introduction banner has been shown");
        StatusProvider.PortalIntroductionShown();
    }

    public void setNoIntroMessage()
    {
        Debug.Log.Debug("setNoIntroMessage received");
        // Always passes true, so this call can only turn the intro message off.
        StatusProvider.SetNoIntroMessage(true);
    }

    public void reloadWebProfiles()
    {
        // Logged as a warning on every call, so each use stands out in the logs.
        Debug.Log.Warn("reloadWebProfiles: Should only be used for debug. If you're seeing this, something is wrong.");
        StatusProvider.ReloadWebProfiles();
    }

    /// <summary>
    /// Every method that needs a web restriction calls this before doing any other work, so a
    /// rejected call changes no state.
    /// </summary>
    private void NotAllowedOnWeb(string apiName)
    {
        // On non-web clients the check is a no-op and the caller proceeds.
        if (!isWeb)
        {
            return;
        }

        Debug.Log.Warn("Web Client attempted an API that is not allowed.");
        // StreamJsonRpc carries this exception back to the remote caller as an error with the
        // message Not allowed and code -10. The inner exception names the rejected method.
        throw new StreamJsonRpc.RemoteInvocationException("Not allowed",
            -10,
            new Exception($"Web Client attempted to invoke '{apiName}'"));
    }
}
