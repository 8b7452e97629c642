namespace Shared.Client.Logic.Factory;

using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui;

/// <summary>
/// Makes the login logic of one session, each time the session starts signing in.
/// </summary>
public class LoginLogicFactory
{
    private readonly ControllerLoginApi _controllerLoginApi;
    private readonly ActionCenter _actionCenter;
    private readonly ISecureStorage _secureStorage;
    private readonly string? _credentialsKey;
    private readonly string? _cryptoKey;
    private readonly string? _caFingerprint;
    private readonly string? _certificateFolder;

    /// <param name="certificateFolder">The user's certificate store (certificate sign-in).</param>
    public LoginLogicFactory(ControllerLoginApi controllerLoginApi, ActionCenter actionCenter, ISecureStorage secureStorage, string? credentialsKey, string? cryptoKey, string? caFingerprint, string? certificateFolder = null)
    {
        _certificateFolder = certificateFolder;
        _controllerLoginApi = controllerLoginApi;
        _actionCenter = actionCenter;
        _secureStorage = secureStorage;
        _credentialsKey = credentialsKey;
        _cryptoKey = cryptoKey;
        _caFingerprint = caFingerprint;
    }

    /// <summary>
    /// Each call makes a new login logic; the storage, both keys, the CA fingerprint and the
    /// certificate folder are the same for every one.
    /// </summary>
    public LoginLogic Create(LoginData loginData, Func<bool> shouldAutoLogin, bool isSso)
        => new(loginData, shouldAutoLogin, _controllerLoginApi, _actionCenter, _secureStorage, _credentialsKey, _cryptoKey, _caFingerprint, _certificateFolder);
}
