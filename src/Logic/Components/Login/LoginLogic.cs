namespace Shared.Client.Logic.Components.Login;

using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Debug;

/// <summary>
/// Signs a session in. It shows the sign-in prompt (<see cref="LoginAction"/>), takes the UI's
/// answer on the next tick and runs the attempt in the background, so the UI can cancel it: a
/// cancelled attempt is left to end and its result dropped. With auto login allowed and remembered
/// credentials, it signs in once by itself. <see cref="ProcessAsync"/> returns true once signed in.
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
    private readonly AuthenticationDisplayMessages _displayMessages = new();
    private LoginAction? _loginAction;
    private Task<(bool loggedIn, ErrorMessage? error)>? _attempt;
    private bool _attemptIsAuto;
    private bool _attemptAbandoned;
    private bool _autoLoginTried;

    /// <param name="credentialsKey">The key remembered credentials are stored under (the profile).</param>
    /// <param name="cryptoKey">The key that protects remembered credentials.</param>
    /// <param name="caFingerprint">The profile's CA fingerprint, checked when the CA certificate is fetched again.</param>
    public LoginLogic(LoginData loginData, Func<bool> shouldAutoLogin, ControllerLoginApi controllerLoginApi, ActionCenter actionCenter, ISecureStorage secureStorage, string? credentialsKey, string? cryptoKey, string? caFingerprint)
    {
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

        // A cancel with no attempt running has nothing to cancel.
        _loginAction!.TakeCancel();
        var request = _loginAction.TakeRequest();
        _attemptIsAuto = request == null && !_autoLoginTried && _loginAction.StoredUsername != null && _shouldAutoLogin();
        if (_attemptIsAuto)
        {
            _autoLoginTried = true;
            request = new LoginRequest(null, null, true, true, _cryptoKey);
        }

        if (request == null)
        {
            return false;
        }

        Log.Info($"Signing in to '{_loginData.ControllerUrl}'{(_attemptIsAuto ? " automatically" : "")}.");
        _loginAction.InProgress = true;
        _loginAction.SetErrorMessage(null);
        _attempt = Task.Run(() => LoginAsync(request));
        await _actionCenter.NotifyUpdatedAsync().ConfigureAwait(false);
        return false;
    }

    public async ValueTask DisposeAsync()
    {
        _attemptAbandoned = _attempt != null;
        if (_loginAction != null)
        {
            await _actionCenter.RemoveActionAsync(_loginAction).ConfigureAwait(false);
            _loginAction = null;
        }
    }

    private async Task ShowLoginActionAsync(ErrorMessage? logoutErrorMessage, bool removeCredentials)
    {
        var identityProvider = _loginData.IdentityProvider;
        _loginAction = new LoginAction(LoginActionType(identityProvider), identityProvider.Name);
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
            }

            return false;
        }

        if (loggedIn)
        {
            await _actionCenter.RemoveActionAsync(loginAction).ConfigureAwait(false);
            _loginAction = null;
            return true;
        }

        loginAction.InProgress = false;
        loginAction.SetErrorMessage(error);
        await _actionCenter.NotifyUpdatedAsync().ConfigureAwait(false);
        return false;
    }

    private async Task<(bool loggedIn, ErrorMessage? error)> LoginAsync(LoginRequest request)
    {
        var credentialProvider = _loginData.IdentityProvider as CredentialProvider;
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

            await _controllerLoginApi.LoginAsync(_loginData, _displayMessages).ConfigureAwait(false);

            if (credentialProvider != null)
            {
                await RememberCredentialsAsync(credentialProvider, request.CryptoKey).ConfigureAwait(false);
            }

            Log.Info("Signed in.");
            return (true, null);
        }
        catch (Exception e)
        {
            // Credentials that did not sign in are not kept for a later silent renewal.
            credentialProvider?.ClearRememberMe();
            return (false, ToErrorMessage(e));
        }
    }

    private static ErrorMessage? ToErrorMessage(Exception exception)
    {
        switch (exception)
        {
            case ErrorMessageException e:
                Log.Info($"Sign-in failed: {e.Message}");
                return e.ErrorMessage;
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
