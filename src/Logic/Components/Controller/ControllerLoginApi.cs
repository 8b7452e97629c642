/*
 * Signs a client in to a controller in two stages. InitializeControllerAsync connects, checks a
 * newly retrieved CA certificate against an expected or next fingerprint, and resolves the
 * identity provider. LoginAsync then authenticates, fetches entitlement tokens and fetches a VPN
 * certificate, in that order, each inside an optional telemetry phase. The on-boarding OTP methods
 * complete a login that stopped for a second factor. _controllerUrl and _identityProvider are
 * shared by all steps, checked by IsOperationValid and cleared by CleanUp. Errors become
 * display-message exceptions, and many paths first raise the failover event, which can abort with
 * CollectiveFailoverPendingException instead.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using System.Net;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;
using Shared.Telemetry;

namespace Shared.Client.Logic.Components.Controller;

public class ControllerLoginApi : IControllerLoginApi, IDisposable
{
    /// <summary>
    /// Collaborators are assigned once in the constructor and never replaced afterwards, although
    /// they are not declared readonly.
    /// </summary>
    private IControllerApi _controllerApi;
    private ICertificateProvider _certificateProvider;
    private ISecureStorage _secureStorage;
    private ITokenProvider _tokenProvider;

    /// <summary>
    /// Passed through unchanged to RetrieveCaCertificateAsync each time a controller is set.
    /// </summary>
    private bool _requireCaCertificateInSystemStorage;

    /// <summary>
    /// When null, every RunController* wrapper below falls back to running its action directly,
    /// without telemetry.
    /// </summary>
    private readonly SigninTelemetryScope? _signinTelemetry;

    /// <summary>
    /// Handlers return true to report that a failover has started; TriggerFailoverAsync turns that
    /// result into an abort.
    /// </summary>
    public event Func<Task<bool>>? OnCollectiveFailoverTriggeredAsync;

    /// <summary>
    /// Returns normally when the event reports false, so the caller goes on to throw its own error.
    /// When it reports true, CollectiveFailoverPendingException is thrown here and the caller's
    /// following throw never runs.
    /// </summary>
    private async Task TriggerFailoverAsync()
    {
        if (await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false))
        {
            throw new CollectiveFailoverPendingException();
        }
    }

    /// <summary>
    /// Set by SetNewControllerAsync and by LoginAsync or InitializeControllerAsync respectively,
    /// and reset to null only by CleanUp.
    /// </summary>
    private ControllerUrl? _controllerUrl;
    private IdentityProviders.IdentityProvider? _identityProvider;

    public ControllerLoginApi(
        IControllerApi controllerApi,
        ICertificateProvider certificateProvider,
        ISecureStorage secureStorage,
        ITokenProvider tokenProvider,
        bool requireCaCertificateInSystemStorage,
        SigninTelemetryScope? signinTelemetry = null
    )
    {
        _controllerApi = controllerApi;
        _certificateProvider = certificateProvider;
        _secureStorage = secureStorage;
        _tokenProvider = tokenProvider;

        _requireCaCertificateInSystemStorage = requireCaCertificateInSystemStorage;
        _signinTelemetry = signinTelemetry;
        // Assigning the event from inside the class replaces any handlers with one that always
        // returns false, so failover never aborts a call until a subscriber is added.
        OnCollectiveFailoverTriggeredAsync = () => Task.FromResult(false);
    }

    /// <summary>
    /// Clears the claims token and authorization data on the token provider and the certificate
    /// provider's login tokens. LoginAsync calls it on every failure it catches, so a half-finished
    /// login leaves no tokens behind.
    /// </summary>
    private void CleanLoginTokens()
    {
        _tokenProvider.ClaimsToken = null;
        _tokenProvider.AuthorizationData = null;
        _certificateProvider.CleanLoginTokens();
    }
    /// <summary>
    /// Returns nothing and signals failure only by throwing InvalidOperationException. A controller
    /// URL is always required; with checkAll an identity provider is required as well.
    /// </summary>
    private void IsOperationValid(bool checkAll = false)
    {
        if (_controllerUrl == null)
        {
            Log.Error($"Login called without Controller URL.");
            throw new InvalidOperationException();
        }

        if (!checkAll)
        {
            return;
        }

        if (_identityProvider == null)
        {
            Log.Error($"Login called without Identity Provider.");
            throw new InvalidOperationException();
        }
    }

    public bool IsControllerInitialized()
    {
        // All three conditions must hold, so a controller set without a resolved identity provider
        // still reports false.
        return _controllerUrl != null && _identityProvider != null && _controllerApi.IsInitialized;
    }

    /// <summary>
    /// Returns the resolved provider plus the new certificate and the fingerprint it matched. Both
    /// are null when no new certificate was retrieved, or when it was dropped after CA migration.
    /// </summary>
    public async Task<(IdentityProviders.IdentityProvider identityProvider, string? newCertificate, string? newCertificateFingerprint)> InitializeControllerAsync(
        ControllerUrl controllerUrl,
        string caFingerprint,
        string identityProviderName,
        string nextCaFingerprint = null)
    {
        return await RunControllerPhaseAsync(SigninControllerPhase.Initialize, async () =>
        {
            string? newCertificateFingerprint = null;
            // This sets _controllerUrl before any network call, so the URL stays set even when
            // this call throws.
            var newCertificate = await SetNewControllerAsync(controllerUrl).ConfigureAwait(false);

            // Only a newly retrieved certificate is checked here; when none is returned, the
            // certificate already held by the provider is used without a fingerprint check.
            if (!string.IsNullOrEmpty(newCertificate))
            {
                // A new certificate with nothing to compare it to is rejected rather than accepted
                // unverified.
                if (string.IsNullOrEmpty(caFingerprint))
                {
                    Log.Warn($"No certificate found for the controller. Maybe it's removed from keychain or the keychain is not functional.");
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }

                // The SHA-256 thumbprint in lower case; CheckFingerprints compares it
                // case-insensitively anyway.
                var caFingerprintOnController = newCertificate.GetSha256ThumbprintLower();
                // Passes if the controller's CA matches either the current fingerprint or the next
                // one. newCertificateFingerprint reports which of the two matched.
                if (!CheckFingerprints(caFingerprintOnController, caFingerprint, nextCaFingerprint, out newCertificateFingerprint))
                {
                    Log.Warn($"CA fingerprint does not match the one from the URL. " +
                             $"URL: {caFingerprint}, Controller: {caFingerprintOnController}\n" +
                             $"Full Certificate: {newCertificate}");
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }

                Log.Info($"CA fingerprint verified.");
            }

            var identityProvider = await FetchIdentityProviderAsync(identityProviderName).ConfigureAwait(false);

            Log.Info($"Identity Provider " + identityProviderName + " found.");

            // Stored only after certificate and provider checks both succeed, so a failed
            // initialize leaves the previous provider in place.
            _identityProvider = identityProvider;

            return (identityProvider, newCertificate, newCertificateFingerprint);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Example: the controller gives "ab12". With caFingerprint "AB12" the result is true and
    /// caFingerprint is returned. With caFingerprint "cd34" and nextCaFingerprint "ab12" the result
    /// is true and the next fingerprint is returned. With nextCaFingerprint null or empty the
    /// result is false.
    /// </summary>
    private static bool CheckFingerprints(string caFingerprintOnController, string caFingerprint, string nextCaFingerprint, [NotNullWhen(true)] out string? matchingFingerprint)
    {
        if (caFingerprintOnController.Equals(caFingerprint, StringComparison.InvariantCultureIgnoreCase))
        {
            matchingFingerprint = caFingerprint;
            return true;
        }

        matchingFingerprint = nextCaFingerprint;
        return !string.IsNullOrEmpty(nextCaFingerprint) && caFingerprintOnController.Equals(nextCaFingerprint, StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Records the URL, retrieves a CA certificate if needed and initializes the controller API
    /// with it. Returns the newly retrieved certificate, or null when none was retrieved or it was
    /// dropped after CA migration.
    /// </summary>
    private async Task<string?> SetNewControllerAsync(ControllerUrl controllerUrl)
    {
        _controllerUrl = controllerUrl;
        Log.Debug($"HostInfo '{controllerUrl}'");

        string? newCertificate;
        try
        {
            // A null result means no new certificate was retrieved; the next line then falls back
            // to the provider's current CaCertificate.
            newCertificate = await _certificateProvider.RetrieveCaCertificateAsync(controllerUrl, _controllerApi, _secureStorage, _requireCaCertificateInSystemStorage).ConfigureAwait(false);

            try
            {
                // Exceptions thrown from the inner catch below, including those from
                // MigrateNextCaCertificateAsync, still reach the outer catch blocks because the
                // inner try sits inside the outer one.
                await _controllerApi.InitializeAsync(controllerUrl, newCertificate ?? _certificateProvider.CaCertificate).ConfigureAwait(false);
            }
            catch (CertificateInvalidException ex)
            {
                // The new certificate is discarded, so InitializeControllerAsync skips its
                // fingerprint check. Only an invalid-CA failure whose migration to the next CA
                // succeeds lets setup continue; any other certificate failure becomes
                // InvalidCertificateError.
                newCertificate = null;
                if (!ex.InvalidCa || !await _controllerApi.MigrateNextCaCertificateAsync().ConfigureAwait(false))
                {
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }
            }
        }
        catch (ApiVersionIncompatibleException ex)
        {
            newCertificate = null;
            Log.Error($"Incompatible API version with controller '{controllerUrl}'. Details: {ex.Message}]");

            throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
        }
        catch (CertificateInvalidException exception)
        {
            // Reached for certificate failures from RetrieveCaCertificateAsync or from the
            // migration call in the inner handler. Failures from InitializeAsync itself are
            // handled by the inner catch.
            Log.Error($"SSL certificate of controller '{controllerUrl}' was not accepted even with the next CA. Details: {exception.Message}");

            throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
        }
        catch (HttpException exception)
        {
            // A client-side status such as 404 is taken to mean the host is not a controller. A
            // status of 500 or above, such as 503, maps to InternalError.
            if (exception.StatusCode < (int)HttpStatusCode.InternalServerError)
            {
                Log.Error($"Request to controller '{_controllerUrl}' during provider CA retrieval has been rejected with {exception.StatusCode}.");

                throw new ErrorMessageException(DisplayMessages.NotAController);
            }

            Log.Error($"Request to controller '{controllerUrl}' during CA certificate retrieval." +
                      $" Reason: (HTTP {exception.StatusCode}) {exception.Message}");

            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
        catch (IOException ex)
        {
            // The raw IO message is passed on as the display text.
            Log.Error($"First connection to controller '{controllerUrl}' has failed. Details: {ex.Message}");

            throw new IOErrorMessageException(ex.Message);
        }

        return newCertificate;
    }

    /// <summary>
    /// Throws InvalidIdentityProvider when the controller returns null for the name. HTTP failures
    /// split at 500 exactly as in SetNewControllerAsync.
    /// </summary>
    private async Task<IdentityProviders.IdentityProvider> FetchIdentityProviderAsync(string identityProviderName)
    {
        try
        {
            var providerDetails = await _controllerApi.FetchIdentityProviderByNameAsync(identityProviderName).ConfigureAwait(false);
            if (providerDetails == null)
            {
                Log.Info($"Identity Provider " + identityProviderName + " could not be found.");
                throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
            }

            // The contract is converted into the provider object that later login steps call into.
            return IdentityProviders.IdentityProvider.CreateDefaultProviderFromContract(providerDetails);
        }
        catch (HttpException exception)
        {
            if (exception.StatusCode < (int)HttpStatusCode.InternalServerError)
            {
                Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with {exception.StatusCode}.");

                throw new ErrorMessageException(DisplayMessages.NotAController);
            }

            Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval." +
                      $" Reason: (HTTP {exception.StatusCode}) {exception.Message}");

            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
    }

    /// <summary>
    /// Requires only a controller URL, then runs authentication, entitlement retrieval and VPN
    /// certificate retrieval strictly in sequence; a failure in one step skips the rest. Each
    /// caught failure clears login tokens before it is rethrown or converted.
    /// </summary>
    public async Task LoginAsync(LoginData loginData, AuthenticationDisplayMessages displayMessages)
    {
        IsOperationValid();
        // This replaces the provider chosen by InitializeControllerAsync, so the later checkAll
        // validations and OTP methods use the login data's provider.
        _identityProvider = loginData.IdentityProvider;
        Log.Info($"Logging in using '{_identityProvider?.Name}'.");

        try
        {
            await LoginControllerAsync(loginData, displayMessages).ConfigureAwait(false);
            await RetrieveEntitlementTokenAsync(loginData).ConfigureAwait(false);
            await UpdateVpnTokenAsync().ConfigureAwait(false);
            Log.Debug($"Successfully retrieved all tokens during login.");
        }
        catch (NoEntitlementException)
        {
            // RetrieveEntitlementTokenCoreAsync throws this when the controller returns no tokens.
            CleanLoginTokens();
            throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
        }
        catch (CollectiveFailoverPendingException)
        {
            Log.Info($"Login aborted due to collective failover during token retrieval.");
            CleanLoginTokens();
            // Rethrown unchanged after cleanup so the caller can tell a failover abort apart from
            // an ordinary login error.
            throw;
        }
        catch (ErrorMessageException)
        {
            Log.Debug($"Failed to login.");
            CleanLoginTokens();
            throw;
        }
        catch (ApiVersionIncompatibleException exception)
        {
            Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {exception.Message}]");
            CleanLoginTokens();
            throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
        }
        catch (OnBoardingOtpException)
        {
            // LoginControllerCoreAsync throws this for a 412 response whose body has OtpRequired
            // set; it propagates with its OtpMessage and Username intact.
            Log.Info($"Two factor authentication required for on-boarding.");
            CleanLoginTokens();
            throw;
        }
        catch (CertificateInvalidException exception)
        {
            Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {exception.Message}");
            CleanLoginTokens();
            // The certificate exception's own message becomes the display text.
            throw new ErrorMessageException(exception.Message);
        }
    }

    /// <summary>
    /// Needs the identity provider set by LoginAsync. After the OTP is validated it repeats the
    /// entitlement and VPN steps. Unlike LoginAsync it does not clear tokens on failure, and most
    /// transport or parsing failures raise the failover event first.
    /// </summary>
    public async Task LoginWithOnBoardingOtpAsync(
        LoginData loginData,
        string? otp,
        Func<bool> isCanceled)
    {
        var identityProvider = GetRequiredIdentityProvider();
        try
        {
            await RunControllerMfaChallengeAsync(async () =>
            {
                // The response may be null; the ?. below then yields null and no password warning
                // is added.
                var loginResponse = await _controllerApi.ValidateOnBoardingOtpAsync(
                        identityProvider,
                        loginData.OnBoardingOtpSeed,
                        otp,
                        isCanceled)
                    .ConfigureAwait(false);

                AddPasswordWarningUserActionIfNeeded(loginData, loginResponse?.PasswordWarning);
            }).ConfigureAwait(false);
            // MFA success is recorded only after validation returns without throwing; entitlement
            // or VPN failures after this point do not change that record.
            _signinTelemetry?.CompleteControllerMfa(SigninResult.Success);

            await RetrieveEntitlementTokenAsync(loginData).ConfigureAwait(false);
            await UpdateVpnTokenAsync().ConfigureAwait(false);
            Log.Debug($"Successfully retrieved all tokens during login.");

        }
        catch (NoEntitlementException)
        {
            // Entitlement token is only fetch the first time with SAML providers, so we can ignore this.
            if (loginData.IdentityProvider is IdentityProviders.SamlProvider)
            {
                // Any exception from this call propagates as is, because an exception thrown
                // inside a catch block is not handled by the sibling catch blocks below.
                await UpdateVpnTokenAsync().ConfigureAwait(false);
                return;
            }

            throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
        }
        catch (ApiVersionIncompatibleException exception)
        {
            Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {exception.Message}]");
            // If the failover event reports true, CollectiveFailoverPendingException escapes here
            // and the ApiIncompatibleError below is never thrown.
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
        }
        catch (CertificateInvalidException exception)
        {
            Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {exception.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(exception.Message);
        }
        catch (IOException exception)
        {
            Log.Error($"Connection to controller during on-boarding OTP authentication has failed. Reason: {exception.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(exception.Message);
        }
        catch (HttpException)
        {
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
        catch (ArgumentException exception)
        {
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException($"{DisplayMessages.PleaseContactYourAdministrator} ({exception.Message})");
        }
        catch (FormatException exception)
        {
            Log.Error($"JSON parsing error. {exception}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
        }
    }

    /// <summary>
    /// Runs under the Initialize telemetry phase and returns null when the controller knows no
    /// provider of that name.
    /// </summary>
    public async Task<Contracts.ProviderNameObject?> GetProviderDetailsAsync(string providerName)
    {
        return await RunControllerPhaseAsync(SigninControllerPhase.Initialize, () => GetProviderDetailsCoreAsync(providerName))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Retries once after a successful CA migration. Exceptions from that retry are thrown out of
    /// the catch block and are not converted by the handlers below.
    /// </summary>
    private async Task<Contracts.ProviderNameObject?> GetProviderDetailsCoreAsync(string providerName)
    {
        try
        {
            Log.Info($"Fetching provider details for '{providerName}'.");
            return await _controllerApi.FetchIdentityProviderByNameAsync(providerName).ConfigureAwait(false);
        }
        catch (CertificateInvalidException exception)
        {
            // Both a non-CA certificate error and a failed migration surface as
            // IOErrorMessageException carrying the certificate message.
            if (!exception.InvalidCa || !await _controllerApi.MigrateNextCaCertificateAsync().ConfigureAwait(false))
            {
                throw new IOErrorMessageException(exception.Message);
            }

            return await _controllerApi.FetchIdentityProviderByNameAsync(providerName).ConfigureAwait(false);
        }
        catch (IOException exception)
        {
            Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {exception.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new IOErrorMessageException(DisplayMessages.ControllerConnectionError);
        }
        catch (HttpException exception)
        {
            Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: (HTTP {exception.StatusCode}) {exception.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
    }

    /// <summary>
    /// OnBoardingOtpException is passed to telemetry as an expected exception for the
    /// authentication phase.
    /// </summary>
    private async Task LoginControllerAsync(LoginData loginData, AuthenticationDisplayMessages authenticationDisplayMessage)
    {
        await RunControllerPhaseAsync(SigninControllerPhase.Authentication, () => LoginControllerCoreAsync(loginData, authenticationDisplayMessage),
            exception => exception is OnBoardingOtpException).ConfigureAwait(false);
    }

    /// <summary>
    /// Requests a claims token through the identity provider and maps each failure type to a
    /// specific error; many of them raise the failover event first.
    /// </summary>
    private async Task LoginControllerCoreAsync(LoginData loginData, AuthenticationDisplayMessages authenticationDisplayMessage)
    {
        Log.Info($"Authenticating for the first time. " + loginData.IdentityProvider.Name);

        // Login tokens on the certificate provider are cleared before a new claims token is
        // requested.
        _certificateProvider.CleanLoginTokens();

        Types.PostAuthenticationResponse? response;
        try
        {
            response = await _controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(false);

            // Because ArgumentNullException derives from ArgumentException, a null response lands
            // in the ArgumentException catch below: failover is raised, then
            // PleaseContactYourAdministrator is thrown.
            if (response == null)
            {
                throw new ArgumentNullException(nameof(response));
            }

            AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
        }
        catch (CertificateInvalidException exception)
        {
            // Migrates to the next CA and retries once; a non-CA error or failed migration is
            // rethrown for LoginAsync to convert. Exceptions from the retry escape these handlers,
            // so an IOException there is not wrapped.
            if (!exception.InvalidCa || !await _controllerApi.MigrateNextCaCertificateAsync().ConfigureAwait(false))
            {
                // Error message will be added further
                throw;
            }

            // Retry with next CA
            response = await _controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(false)
                ?? throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
        }
        catch (HttpSeeOtherException)
        {
            // Passed through untouched, with no failover and no conversion to InternalError.
            throw;
        }
        catch (HttpNotAcceptableException exception)
        {
            // A 406 response becomes ApiVersionIncompatibleException, which LoginAsync turns into
            // ApiIncompatibleError.
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ApiVersionIncompatibleException(exception.Message, exception);
        }
        catch (IOException exception)
        {
            Log.Error($"Connection to controller '{_controllerUrl}' during login has failed. Reason: {exception.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new IOErrorMessageException(exception.Message);
        }
        catch (HttpUnauthorizedException)
        {
            // On 401 the provider's token is discarded and the caller's authentication-failed text
            // is shown; no failover is raised.
            Log.Warn(authenticationDisplayMessage.AuthenticationFailed);
            _identityProvider?.DiscardToken();
            throw new ErrorMessageException(authenticationDisplayMessage.AuthenticationFailed);
        }
        catch (HttpPreconditionFailedException exception)
        {
            // A 412 body is parsed as an on-boarding error. OtpRequired true becomes
            // OnBoardingOtpException; anything else, including a body that parses to null, becomes
            // OnBoardingFailedError.
            var onboardingResponse = exception.Body.ToObject<OnBoardingRestErrorContract>();

            if (onboardingResponse is { OtpRequired: true })
            {
                throw new OnBoardingOtpException { OtpMessage = onboardingResponse.OtpMessage, Username = onboardingResponse.Username };
            }

            Log.Warn($"On-boarding failed on the controller '{_controllerUrl}'. {onboardingResponse?.Message}");

            throw new ErrorMessageException(DisplayMessages.OnBoardingFailedError);
        }
        catch (HttpException exception)
        {
            Log.Error($"Request to controller '{_controllerUrl}' during login has been rejected. Reason: (HTTP {exception.StatusCode}) {exception.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
        catch (CryptographicException exception)
        {
            // A cryptographic failure passes its own message through and does not raise the
            // failover event.
            throw new ErrorMessageException(exception.Message);
        }
        catch (ArgumentException exception)
        {
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException($"{DisplayMessages.PleaseContactYourAdministrator} ({exception.Message})");
        }
        catch (FormatException exception)
        {
            Log.Error($"JSON parsing error. {exception}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
        }
    }

    /// <summary>
    /// A null warning adds nothing; otherwise its message and expiry are queued as a consumable on
    /// the login data.
    /// </summary>
    private static void AddPasswordWarningUserActionIfNeeded(LoginData loginData, Contracts.PasswordWarningContract? passwordWarning)
    {
        if (passwordWarning != null)
        {
            loginData.Consumables.Add(new PasswordWarningConsumable(passwordWarning.Message, passwordWarning.Expires));
        }
    }

    private async Task RetrieveEntitlementTokenAsync(LoginData loginData)
    {
        // Wraps entitlement retrieval in the Authorize telemetry phase.
        await RunControllerPhaseAsync(SigninControllerPhase.Authorize, () => RetrieveEntitlementTokenCoreAsync(loginData))
            .ConfigureAwait(false);
    }

    private async Task RetrieveEntitlementTokenCoreAsync(LoginData loginData)
    {
        // Throws InvalidOperationException before any request if either the controller URL or the
        // identity provider is missing.
        IsOperationValid(checkAll: true);
        try
        {
            Log.Info($"Getting entitlement tokens for the first time.");
            var authorizationData = await _controllerApi.UpdateEntitlementTokensAsync().ConfigureAwait(false);

            // A null result makes the comparison null > 0, which is false, and a Count of 0 is
            // false too; both throw NoEntitlementException.
            if (authorizationData?.Tokens.Count > 0)
            {
                Log.Debug($"Successfully retrieved entitlement token(s) during login.");
                UpdateLoginData(loginData, authorizationData);
            }
            else
            {
                Log.Info($"No entitlement token could be retrieved during login.");
                throw new NoEntitlementException();
            }
        }
        catch (IOException exception)
        {
            Log.Error($"Retrieving new entitlement token from '{_controllerUrl}' during login has failed." +
                      $" Reason: {exception.Message}");

            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new IOErrorMessageException(exception.Message);
        }
        catch (HttpLicenseException exception)
        {
            // Caught before the general HttpException handler; the status code is kept on the
            // LicenseError thrown below.
            Log.Warn($"The user license limit has been reached on the controller '{_controllerUrl}'.");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.LicenseError, exception.StatusCode);
        }
        catch (HttpException exception)
        {
            Log.Error($"Retrieving entitlement token from controller '{_controllerUrl}' during login has been rejected." +
                      $" Reason: (HTTP {exception.StatusCode}) {exception.Message}");

            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(exception.Message);
        }
        catch (FormatException exception)
        {
            Log.Error($"JSON parsing error. {exception}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
        }
        catch (InvalidClaimsTokenException exception)
        {
            // An invalid claims token is reported without raising the failover event.
            Log.Warn($"Claims token update failed: {exception.Message}");
            throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
        }
    }

    /// <summary>
    /// Adds a full-screen message-of-the-day for the controller host when one is present.
    /// ForceKeepMeSignedIn is overwritten every time, and becomes null when the controller sends no
    /// client settings.
    /// </summary>
    private void UpdateLoginData(LoginData loginData, AuthorizationData authorizationData)
    {
        if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
        {
            loginData.Consumables.Add(MotdConsumable.GetFullScreen(loginData.ControllerUrl.Url?.Host, authorizationData.MessageOfTheDay));
        }

        loginData.ForceKeepMeSignedIn = authorizationData.ClientSettings?.KeepMeSignedIn;
    }

    private async Task UpdateVpnTokenAsync()
    {
        // Wraps VPN certificate retrieval in the VpnCertificate telemetry phase.
        await RunControllerPhaseAsync(SigninControllerPhase.VpnCertificate, UpdateVpnTokenCoreAsync).ConfigureAwait(false);
    }

    private async Task UpdateVpnTokenCoreAsync()
    {
        // Like entitlement retrieval, this needs both the controller URL and the identity
        // provider.
        IsOperationValid(checkAll: true);
        try
        {
            Log.Info($"Updating vpn certificate.");
            // A false result is treated as a failed login rather than a transport error, so no
            // failover is raised for it.
            if (await _controllerApi.UpdateVpnCertificateAsync().ConfigureAwait(false))
            {
                Log.Debug($"Successfully retrieved vpn certificate during login.");
            }
            else
            {
                Log.Info($"Vpn certificate could not be retrieved during login.");
                throw new ErrorMessageException(DisplayMessages.LoginFailed);
            }
        }
        catch (IOException ex)
        {
            Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has failed." +
                      $" Reason: {ex.Message}");

            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new IOErrorMessageException(ex.Message);
        }
        catch (HttpException exception)
        {
            Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has been rejected." +
                      $" Reason: (HTTP {exception.StatusCode}) {exception.Message}");

            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(exception.Message);
        }
    }

    /// <summary>
    /// Requires both the controller URL and the identity provider, and runs under the MFA-challenge
    /// telemetry scope.
    /// </summary>
    public async Task<IOtpSeed?> InitializeOnBoardingOtpSeedAsync()
    {
        var identityProvider = GetRequiredIdentityProvider();

        return await RunControllerMfaChallengeAsync(() => _controllerApi.InitializeOnBoardingOtpSeedAsync(identityProvider))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// IsOperationValid with checkAll throws first when the provider is null.
    /// </summary>
    private IdentityProviders.IdentityProvider GetRequiredIdentityProvider()
    {
        IsOperationValid(checkAll: true);
        return _identityProvider ?? throw new InvalidOperationException("Login must be called before completing identity-provider dependent operations.");
    }

    /// <summary>
    /// With no telemetry scope, ?. yields null and ?? runs the action directly; the three overloads
    /// below follow the same pattern.
    /// </summary>
    private Task RunControllerPhaseAsync(
        SigninControllerPhase phase,
        Func<Task> action,
        Func<Exception, bool>? isExpectedException = null)
        => _signinTelemetry?.RunControllerPhaseAsync(phase, action, isExpectedException) ?? action();

    private Task<T> RunControllerPhaseAsync<T>(
        SigninControllerPhase phase,
        Func<Task<T>> action,
        Func<Exception, bool>? isExpectedException = null)
        => _signinTelemetry?.RunControllerPhaseAsync(phase, action, isExpectedException) ?? action();

    private Task RunControllerMfaChallengeAsync(Func<Task> action)
        => _signinTelemetry?.RunControllerMfaChallengeAsync(action) ?? action();

    private Task<T> RunControllerMfaChallengeAsync<T>(Func<Task<T>> action)
        => _signinTelemetry?.RunControllerMfaChallengeAsync(action) ?? action();

    /// <summary>
    /// Mobile platforms skip DnsClient and use the platform resolver in
    /// HandleMobileIsDnsResponsive.
    /// </summary>
    private static bool IsMobile => OperatingSystem.IsAndroid() || OperatingSystem.IsIOS();

    /// <summary>
    /// Returns false when no controller host is known. On desktop, an A query with caching off that
    /// completes without throwing counts as responsive, whether or not it returns records. Any
    /// exception is logged at debug level and yields false.
    /// </summary>
    public async Task<bool> IsDnsResponsive()
    {
        var host = _controllerUrl?.Url?.Host;
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        if (IsMobile)
        {
            return await HandleMobileIsDnsResponsive();
        }
        try
        {
            var lookup = new DnsClient.LookupClient();
            var question = new DnsClient.DnsQuestion(host, DnsClient.QueryType.A, DnsClient.QueryClass.IN);
            var options = new DnsClient.DnsQueryAndServerOptions { UseCache = false, Timeout = _dnsResponseTimeout };
            await lookup.QueryAsync(question, options);
            return true;
        }
        catch (Exception ex)
        {
            Log.Debug($"DNS lookup failed: {ex.Message}");
        }
        return false;
    }

    /// <summary>
    /// The same 2-second limit is used as the DnsClient timeout and as the mobile cancellation
    /// delay.
    /// </summary>
    private readonly TimeSpan _dnsResponseTimeout = TimeSpan.FromSeconds(2);

    private async Task<bool> HandleMobileIsDnsResponsive()
    {
        var host = _controllerUrl?.Url?.Host;
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        try
        {
            // The token cancels the lookup after 2 seconds; the resulting exception is caught
            // below and yields false.
            using var cts = new CancellationTokenSource(_dnsResponseTimeout);
            var addresses = await Dns.GetHostAddressesAsync(host, cts.Token).ConfigureAwait(false);
            // Resolution that succeeds with zero addresses still counts as unresponsive.
            return addresses != null && addresses.Length > 0;
        }
        catch (Exception ex)
        {
            Log.Debug($"DNS resolution failed for host '{host}': {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Clears tokens, the controller URL, the identity provider and the controller API state.
    /// Afterwards IsControllerInitialized is false and the login methods throw
    /// InvalidOperationException until InitializeControllerAsync runs again.
    /// </summary>
    public void CleanUp()
    {
        CleanLoginTokens();
        _controllerUrl = null;
        _identityProvider = null;
        _controllerApi.CleanUp();
    }

    /// <summary>
    /// Disposing only delegates to CleanUp, so a disposed instance ends up in the same state as one
    /// that was cleaned up.
    /// </summary>
    public void Dispose()
    {
        CleanUp();
    }
}
