namespace Shared.Client.Logic.Components.Login;

using System.Security.Cryptography;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Debug;

/// <summary>
/// Signs a session in. It shows the sign-in prompt (<see cref="LoginAction"/>), takes the UI's
/// answer on the next tick and runs the attempt in the background, so the UI can cancel it: a
/// cancelled attempt is left to end and its result dropped. With auto login allowed and remembered
/// credentials, it signs in once by itself. <see cref="ProcessAsync"/> returns true once signed in.
/// SAML providers sign in through the browser, certificate providers with the chosen certificate
/// (a PIN prompt first when its key needs one); a controller that asks for a second factor gets it
/// through the second-factor prompt (code, push, security key with its PIN), which replaces the
/// first factor's answer.
/// </summary>
public class LoginLogic
{
    private readonly LoginData _loginData;
    private readonly Func<bool> _shouldAutoLogin;
    private readonly ControllerLoginApi _controllerLoginApi;
    private readonly ActionCenter _actionCenter;
    private readonly ISecureStorage _secureStorage;
    private readonly string? _credentialsKey;
    private readonly string? _cryptoKey;
    private readonly string? _caFingerprint;
    private readonly string? _certificateFolder;
    private readonly AuthenticationDisplayMessages _displayMessages = new();
    private LoginAction? _loginAction;
    private Task<(bool loggedIn, ErrorMessage? error)>? _attempt;
    private bool _attemptIsAuto;
    private bool _attemptAbandoned;
    private bool _autoLoginTried;
    private CancellationTokenSource? _attemptCancellation;
    private UserAction? _mfaAction;
    private UserAction? _pinAction;
    private UserActionAnswer? _mfaAnswer;

    /// <summary>
    /// A dropped sign-in ended signed in: its user and entitlements are forgotten.
    /// </summary>
    public event Action? OnAttemptDropped;

    /// <param name="credentialsKey">The key remembered credentials are stored under (the profile).</param>
    /// <param name="cryptoKey">The key that protects remembered credentials.</param>
    /// <param name="caFingerprint">The profile's CA fingerprint, checked when the CA certificate is fetched again.</param>
    /// <param name="certificateFolder">The user's certificate store.</param>
    public LoginLogic(LoginData loginData, Func<bool> shouldAutoLogin, ControllerLoginApi controllerLoginApi, ActionCenter actionCenter, ISecureStorage secureStorage, string? credentialsKey, string? cryptoKey, string? caFingerprint, string? certificateFolder = null)
    {
        _certificateFolder = certificateFolder;
        _loginData = loginData;
        _shouldAutoLogin = shouldAutoLogin;
        _controllerLoginApi = controllerLoginApi;
        _actionCenter = actionCenter;
        _secureStorage = secureStorage;
        _credentialsKey = credentialsKey;
        _cryptoKey = cryptoKey;
        _caFingerprint = caFingerprint;
    }

    /// <param name="logoutErrorMessage">Shown on the prompt when it first appears.</param>
    /// <param name="removeCredentials">The last sign-out removed the remembered credentials, so none are offered.</param>
    public async Task<bool> ProcessAsync(ErrorMessage? logoutErrorMessage, bool removeCredentials, Time currentTime)
    {
        if (_loginAction == null)
        {
            await ShowLoginActionAsync(logoutErrorMessage, removeCredentials).ConfigureAwait(false);
        }

        if (_attempt != null)
        {
            return await ProcessAttemptAsync(_loginAction!).ConfigureAwait(false);
        }

        // A cancel with no attempt running leaves the second-factor prompt for the first factor's.
        if (_loginAction!.TakeCancel())
        {
            await RemoveAsync(_mfaAction).ConfigureAwait(false);
            _mfaAction = null;
        }

        var mfaAnswer = Interlocked.Exchange(ref _mfaAnswer, null);
        if (mfaAnswer != null && _mfaAction != null)
        {
            Log.Info("Answering the second factor.");
            StartAttempt(() => LoginWithSecondFactorAsync(_mfaAction, mfaAnswer));
            return false;
        }

        var request = _loginAction.TakeRequest();
        _attemptIsAuto = request == null && !_autoLoginTried && _loginAction.StoredUsername != null && _shouldAutoLogin();
        if (_attemptIsAuto)
        {
            _autoLoginTried = true;
            request = new LoginRequest(null, null, true, true, _cryptoKey);
        }

        if (request == null || !await SelectCertificateAsync(request).ConfigureAwait(false))
        {
            return false;
        }

        Log.Info($"Signing in to '{_loginData.ControllerUrl}'{(_attemptIsAuto ? " automatically" : "")}.");
        await RemoveAsync(_mfaAction).ConfigureAwait(false);
        _mfaAction = null;
        StartAttempt(token => LoginAsync(request, token));
        await _actionCenter.NotifyUpdatedAsync().ConfigureAwait(false);
        return false;
    }

    private void StartAttempt(Func<CancellationToken, Task<(bool loggedIn, ErrorMessage? error)>> attempt)
    {
        _loginAction!.InProgress = true;
        _loginAction.SetErrorMessage(null);
        _attemptCancellation = new CancellationTokenSource();
        var token = _attemptCancellation.Token;
        _attempt = Task.Run(() => attempt(token));
    }

    private void StartAttempt(Func<Task<(bool loggedIn, ErrorMessage? error)>> attempt) => StartAttempt(_ => attempt());

    private async Task RemoveAsync(IAction? action)
    {
        if (action != null)
        {
            await _actionCenter.RemoveActionAsync(action).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A certificate answer selects the certificate of its thumbprint; false while its PIN is asked
    /// for (the PIN prompt answers again) or when there is no such certificate.
    /// </summary>
    private async Task<bool> SelectCertificateAsync(LoginRequest request)
    {
        if (_loginData.IdentityProvider is not CertificateIdentityProvider provider || request.Thumbprint == null)
        {
            return true;
        }

        if (provider.SecureCertificate?.Thumbprint != request.Thumbprint)
        {
            provider.SecureCertificate = SecureCertificate.FindAll(_certificateFolder).Find(certificate => certificate.Thumbprint == request.Thumbprint);
        }

        if (provider.SecureCertificate == null)
        {
            _loginAction!.SetErrorMessage(new ErrorMessage(DisplayMessages.CertificateFailed));
            await _actionCenter.NotifyUpdatedAsync().ConfigureAwait(false);
            return false;
        }

        if (!provider.SecureCertificate.PinRequired)
        {
            return true;
        }

        var certificate = provider.SecureCertificate;
        var loginAction = _loginAction!;
        await RemoveAsync(_pinAction).ConfigureAwait(false);
        _pinAction = new UserAction("LoginCertificatePin", certificate.Subject, async (action, answer) =>
        {
            if (answer.Kind is not (UserActionAnswerKind.CertificatePin or UserActionAnswerKind.Cancel))
            {
                return false;
            }

            await _actionCenter.RemoveActionAsync(action).ConfigureAwait(false);
            if (answer.Kind == UserActionAnswerKind.CertificatePin)
            {
                certificate.Pin = answer.Text;
                loginAction.Submit(request);
            }

            return true;
        });
        await _actionCenter.AddActionAsync(_pinAction).ConfigureAwait(false);
        return false;
    }

    public async ValueTask DisposeAsync()
    {
        _attemptAbandoned = _attempt != null;
        _attemptCancellation?.Cancel();
        await RemoveAsync(_mfaAction).ConfigureAwait(false);
        await RemoveAsync(_pinAction).ConfigureAwait(false);
        _mfaAction = _pinAction = null;
        if (_loginAction != null)
        {
            await _actionCenter.RemoveActionAsync(_loginAction).ConfigureAwait(false);
            _loginAction = null;
        }
    }

    private async Task ShowLoginActionAsync(ErrorMessage? logoutErrorMessage, bool removeCredentials)
    {
        var identityProvider = _loginData.IdentityProvider;
        _loginAction = identityProvider is CertificateIdentityProvider
            ? new CertificateLoginAction(identityProvider.Name, _certificateFolder)
            : new LoginAction(LoginActionType(identityProvider), identityProvider.Name);
        if (logoutErrorMessage.HasError())
        {
            _loginAction.SetErrorMessage(logoutErrorMessage);
        }

        if (identityProvider is CredentialProvider credentialProvider)
        {
            var stored = removeCredentials ? null : await CredentialProvider.FetchStoredCredentialsAsync(_secureStorage, _credentialsKey, _cryptoKey).ConfigureAwait(false);
            _loginAction.StoredUsername = stored?.Username;
            if (stored == null)
            {
                // Nothing remembered any more: the provider holds nothing to sign in with silently.
                credentialProvider.ClearRememberMe();
            }
        }

        await _actionCenter.AddActionAsync(_loginAction).ConfigureAwait(false);
    }

    private static string LoginActionType(IdentityProvider identityProvider) => identityProvider switch
    {
        CredentialProvider => "LoginCredentials",
        SamlProvider => "LoginSaml",
        CertificateIdentityProvider => "LoginCertificate",
        _ => "Login"
    };

    private async Task<bool> ProcessAttemptAsync(LoginAction loginAction)
    {
        // Cancelling, or withdrawing auto login from an automatic attempt, shows the prompt again
        // at once; the attempt's result is dropped when it ends.
        if ((loginAction.TakeCancel() || (_attemptIsAuto && !_shouldAutoLogin())) && !_attemptAbandoned)
        {
            Log.Info("Sign-in cancelled.");
            _attemptAbandoned = true;
            _attemptCancellation?.Cancel();
            loginAction.InProgress = false;
            await _actionCenter.NotifyUpdatedAsync().ConfigureAwait(false);
        }

        if (!_attempt!.IsCompleted)
        {
            return false;
        }

        var (loggedIn, error) = await _attempt.ConfigureAwait(false);
        _attempt = null;
        if (_attemptAbandoned)
        {
            _attemptAbandoned = false;
            if (loggedIn)
            {
                // Forget the tokens of the dropped sign-in; the next attempt starts afresh.
                _controllerLoginApi.CleanUp();
                OnAttemptDropped?.Invoke();
            }

            return false;
        }

        if (loggedIn)
        {
            await RemoveAsync(_mfaAction).ConfigureAwait(false);
            _mfaAction = null;
            await _actionCenter.RemoveActionAsync(loginAction).ConfigureAwait(false);
            _loginAction = null;
            return true;
        }

        loginAction.InProgress = false;
        if (_mfaAction == null && _loginData.OnBoardingOtpSeed is { } seed)
        {
            await ShowSecondFactorAsync(seed, error).ConfigureAwait(false);
        }
        else if (_mfaAction != null)
        {
            _mfaAction.ErrorMessage = error;
        }
        else
        {
            loginAction.SetErrorMessage(error);
        }

        await _actionCenter.NotifyUpdatedAsync().ConfigureAwait(false);
        return false;
    }

    /// <summary>
    /// The prompt for the second factor of the seed the controller gave; its answer is taken on the
    /// next tick.
    /// </summary>
    private async Task ShowSecondFactorAsync(IOtpSeed seed, ErrorMessage? otpMessage)
    {
        var type = seed switch
        {
            PushOtp => "LoginMfaPush",
            FIDO2Otp => "LoginMfaFido2",
            _ => "LoginMfaCode",
        };
        _mfaAction = new UserAction(type, otpMessage?.Message, (_, answer) =>
        {
            _mfaAnswer = answer;
            return Task.FromResult(true);
        }, seed);
        await _actionCenter.AddActionAsync(_mfaAction).ConfigureAwait(false);
    }

    private async Task<(bool loggedIn, ErrorMessage? error)> LoginWithSecondFactorAsync(UserAction mfaAction, UserActionAnswer answer)
    {
        try
        {
            if (!ControllerOtp.TryGetOtp(mfaAction, answer, _loginData.OnBoardingOtpSeed, _certificateFolder, "LoginMfaFido2Pin", out var otp))
            {
                return (false, null);
            }

            await _controllerLoginApi.LoginWithOnBoardingOtpAsync(_loginData, otp, () => _attemptAbandoned).ConfigureAwait(false);
            if (_loginData.IdentityProvider is CredentialProvider credentialProvider)
            {
                await RememberCredentialsAsync(credentialProvider, _cryptoKey).ConfigureAwait(false);
            }

            Log.Info("Signed in with a second factor.");
            return (true, null);
        }
        catch (OnBoardingLoginException)
        {
            // The first factor is no longer valid: back to the sign-in prompt.
            await RemoveAsync(_mfaAction).ConfigureAwait(false);
            _mfaAction = null;
            _loginData.OnBoardingOtpSeed = null;
            return (false, new ErrorMessage(_displayMessages.AuthenticationFailed));
        }
        catch (Exception e)
        {
            return (false, ToErrorMessage(e));
        }
    }

    private async Task<(bool loggedIn, ErrorMessage? error)> LoginAsync(LoginRequest request, CancellationToken cancellationToken)
    {
        var credentialProvider = _loginData.IdentityProvider as CredentialProvider;
        _loginData.OnBoardingOtpSeed = null;
        try
        {
            if (credentialProvider != null)
            {
                await SetCredentialsAsync(credentialProvider, request).ConfigureAwait(false);
            }

            if (!_controllerLoginApi.IsControllerInitialized())
            {
                await _controllerLoginApi.InitializeControllerAsync(_loginData.ControllerUrl, _caFingerprint, _loginData.IdentityProvider.Name).ConfigureAwait(false);
            }

            switch (_loginData.IdentityProvider)
            {
                case SamlProvider samlProvider:
                    samlProvider.SamlResponse = await SamlBrowserSignIn.RunAsync(_loginData.ControllerUrl.Url!, samlProvider.Name, request.SwitchUser,
                        link => _actionCenter.SendSamlLink(link, request.Instance), cancellationToken).ConfigureAwait(false);
                    break;
                case CertificateIdentityProvider certificateProvider:
                    certificateProvider.SignedData = SignProof(certificateProvider);
                    break;
            }

            await _controllerLoginApi.LoginAsync(_loginData, _displayMessages).ConfigureAwait(false);

            if (credentialProvider != null)
            {
                await RememberCredentialsAsync(credentialProvider, request.CryptoKey).ConfigureAwait(false);
            }

            Log.Info("Signed in.");
            return (true, null);
        }
        catch (OnBoardingOtpException e)
        {
            // The credentials stay for the second factor.
            Log.Info("The controller asks for a second factor.");
            try
            {
                _loginData.OnBoardingOtpSeed = await _controllerLoginApi.InitializeOnBoardingOtpSeedAsync().ConfigureAwait(false);
                return (false, new ErrorMessage(e.OtpMessage ?? ""));
            }
            catch (Exception initializeException)
            {
                credentialProvider?.ClearRememberMe();
                return (false, ToErrorMessage(initializeException));
            }
        }
        catch (Exception e)
        {
            // Credentials that did not sign in are not kept for a later silent renewal.
            credentialProvider?.ClearRememberMe();
            return (false, ToErrorMessage(e));
        }
    }

    /// <summary>
    /// A wrong PIN is forgotten, so the PIN is asked for again.
    /// </summary>
    private string SignProof(CertificateIdentityProvider provider)
    {
        try
        {
            return provider.SignProof(_loginData.ControllerUrl.Url, _loginData.PinCaching());
        }
        catch (CryptographicException e)
        {
            Log.Info($"The certificate did not sign: {e.Message}");
            provider.SecureCertificate?.RemoveCertificatePin();
            throw new ErrorMessageException(I18NHelper.Localize("InvalidPin"));
        }
    }

    private static ErrorMessage? ToErrorMessage(Exception exception)
    {
        switch (exception)
        {
            case ErrorMessageException e:
                Log.Info($"Sign-in failed: {e.Message}");
                return e.ErrorMessage;
            case OperationCanceledException:
                Log.Info("Sign-in through the browser ended without an answer.");
                return new ErrorMessage(DisplayMessages.SamlFailed);
            case CollectiveFailoverPendingException:
                Log.Info("Sign-in stopped: the profile group moves to another collective.");
                return null;
            case OnBoardingOtpException e:
                Log.Info("The controller asks for a second factor.");
                return new ErrorMessage(e.OtpMessage ?? DisplayMessages.OnBoardingFailedError);
            default:
                Log.Error($"Sign-in failed: {exception}");
                return new ErrorMessage(DisplayMessages.InternalError);
        }
    }

    /// <summary>
    /// Hands the answered or the remembered credentials to the provider. Remember me is refused
    /// while the controller's keep-me-signed-in policy is disabled.
    /// </summary>
    private async Task SetCredentialsAsync(CredentialProvider credentialProvider, LoginRequest request)
    {
        var credentials = request.UseStoredCredentials
            ? await CredentialProvider.FetchStoredCredentialsAsync(_secureStorage, _credentialsKey, request.CryptoKey).ConfigureAwait(false)
              ?? throw new ErrorMessageException(_displayMessages.AuthenticationFailed)
            : new Credentials { Username = request.Username, Password = request.Password };
        credentialProvider.Credentials = credentials;
        credentialProvider.RememberMe = (request.RememberMe || request.UseStoredCredentials) && _loginData.ForceKeepMeSignedIn != Toggle.Disabled;
    }

    /// <summary>
    /// Keeps the credentials in secure storage when remember me holds after signing in (the
    /// controller may have disabled it meanwhile); otherwise forgets any kept before.
    /// </summary>
    private async Task RememberCredentialsAsync(CredentialProvider credentialProvider, string? cryptoKey)
    {
        if (_credentialsKey == null)
        {
            return;
        }

        if (_loginData.ForceKeepMeSignedIn == Toggle.Disabled)
        {
            credentialProvider.ClearRememberMe();
        }

        if (credentialProvider is { RememberMe: true, Credentials: { } credentials })
        {
            await CredentialProvider.StoreCredentialsAsync(_secureStorage, _credentialsKey, cryptoKey, credentials).ConfigureAwait(false);
        }
        else
        {
            await _secureStorage.RemoveCredentialsAsync(_credentialsKey).ConfigureAwait(false);
        }
    }
}
