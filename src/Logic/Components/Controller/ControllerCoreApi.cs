/*
 * Wraps one live fetcher that all the request methods delegate to; none adds logic beyond going
 * through Fetcher, which throws InvalidOperationException until InitializeAsync or
 * ReinitializeFetcherAsync has succeeded and again after CleanUp. GetCaCertificateAsync alone
 * builds its own short-lived fetcher, so it works before initialization. The override provider's
 * update event is subscribed in the constructor and reaches whichever fetcher is current through
 * ResetConnection, doing nothing while there is none.
 */
namespace Shared.Client.Logic.Components.Controller;

using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Debug;
using Shared.Ssl.Exceptions;

/// <summary>
/// The controller's REST API over one <see cref="ControllerFetcher"/>, which trusts only the CA it
/// was initialized with. Reinitializing replaces the fetcher; the source address override resets
/// its connections.
/// </summary>
public class ControllerCoreApi
{
    /// <summary>
    /// The API version this client speaks (sent with each request).
    /// </summary>
    public const int ApiVersion = 20;

    private readonly OverrideSrcIpProvider _overrideSrcIpProvider;
    /// <summary>
    /// Passed to every fetcher created here, including the throwaway one for the CA certificate.
    /// </summary>
    private readonly int _connectionTimeout;
    /// <summary>
    /// Null until a reinitialization succeeds and after CleanUp; replaced only once a new fetcher
    /// has connected.
    /// </summary>
    private ControllerFetcher? _fetcher;

    public ControllerCoreApi(OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
    {
        _overrideSrcIpProvider = overrideSrcIpProvider;
        _connectionTimeout = connectionTimeout;
        // Subscribed once here; a source address change drops the current fetcher's connections,
        // if any.
        _overrideSrcIpProvider.OnOverrideSrcUpdated += ResetConnection;
    }

    public bool IsInitialized => _fetcher != null;

    public ControllerUrl? ControllerUrl { get; private set; }

    /// <summary>
    /// Every delegating method reaches the fetcher through here, so calling one before
    /// initialization or after CleanUp throws.
    /// </summary>
    private ControllerFetcher Fetcher => _fetcher ?? throw new InvalidOperationException("The controller connection is not initialized.");

    /// <summary>
    /// Disposes and forgets the fetcher and URL, making IsInitialized false; calling it again does
    /// nothing more.
    /// </summary>
    public void CleanUp()
    {
        _fetcher?.Dispose();
        _fetcher = null;
        ControllerUrl = null;
    }

    public void ResetConnection() => _fetcher?.ResetConnection();

    /// <summary>
    /// Always uses this client's ApiVersion; ReinitializeFetcherAsync lets the caller choose
    /// another.
    /// </summary>
    public Task InitializeAsync(ControllerUrl controllerUrl, string? caCertificate) => ReinitializeFetcherAsync(controllerUrl, ApiVersion, caCertificate);

    /// <summary>
    /// Connects once with the CA before the new fetcher replaces the old one, so a rejected
    /// certificate (CertificateInvalidException) leaves the previous state in place.
    /// </summary>
    public async Task ReinitializeFetcherAsync(ControllerUrl controllerUrl, int apiVersion, string? caCertificate)
    {
        // Checked before any fetcher exists, so a missing CA throws with the current fetcher and
        // URL untouched.
        if (string.IsNullOrEmpty(caCertificate))
        {
            Log.Warn($"No CA certificate to trust for '{controllerUrl}'.");
            throw new CertificateInvalidException(isCertificateExpired: false);
        }

        var fetcher = CreateFetcher(controllerUrl, caCertificate, apiVersion);
        try
        {
            await fetcher.ConnectAsync().ConfigureAwait(false);
        }
        catch
        {
            // Only the new fetcher is disposed; the exception is rethrown unchanged, leaving the
            // old fetcher and ControllerUrl in use.
            fetcher.Dispose();
            throw;
        }

        // Swap after success: the old fetcher is disposed only now, and ControllerUrl follows so
        // it names the live fetcher's controller.
        _fetcher?.Dispose();
        _fetcher = fetcher;
        ControllerUrl = controllerUrl;
    }

    private ControllerFetcher CreateFetcher(ControllerUrl controllerUrl, string? caCertificate, int apiVersion)
    {
        // A URL object without Url throws ArgumentException before anything is created.
        var url = controllerUrl.Url ?? throw new ArgumentException("The controller URL is missing.");
        // The source address is passed as a delegate, so the override is read whenever it is
        // invoked rather than fixed now; the host goes to the fetcher separately.
        return new ControllerFetcher(RestFetcherFactory.Create(url, caCertificate, _connectionTimeout, apiVersion, () => _overrideSrcIpProvider.OverrideSrcIp), url.Host);
    }

    public Task<ProviderNameObject> GetIdentityProviderByNameAsync(string name) => Fetcher.GetProviderByNameAsync(name);

    public Task<ProviderNameObject> GetIdentityProviderByIdAsync(Guid id) => Fetcher.GetProviderByIdAsync(id);

    public Task<List<DeviceScriptFileContract>> DownloadScriptsAsync(ClaimsToken? claimsToken, IEnumerable<string> scriptsToDownload) => Fetcher.DownloadScriptsAsync(claimsToken, scriptsToDownload);

    public Task<AuthenticationData> GetClaimsTokenAsync(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken? claimsToken, string? onBoardingCookie) =>
        Fetcher.GetClaimsTokenAsync(provider, deviceInfo, claimsToken, onBoardingCookie);

    public Task<ClaimsToken> RefreshClaimsTokenAsync(ClaimsToken? claimsToken) => Fetcher.RefreshClaimsTokenAsync(claimsToken);

    public Task<AuthorizationData> AuthorizeAsync(ClaimsToken? claimsToken, DeviceClaimsToken? deviceClaimsToken) => Fetcher.AuthorizeAsync(claimsToken, deviceClaimsToken);

    public Task<IOtpSeed> InitializeOtpSeedAsync(ClaimsToken? claimsToken, Guid providerId, string? password) => Fetcher.InitializeOtpSeedAsync(claimsToken, providerId, password);

    public Task<IOtpSeed> InitializeOnBoardingOtpSeedAsync(IdentityProvider provider, DeviceInfo deviceInfo) => Fetcher.InitializeOnBoardingOtpSeedAsync(provider, deviceInfo);

    public Task<AuthenticationData> OnBoardWithOtpAsync(IdentityProvider provider, ClaimsToken? claimsToken, DeviceInfo deviceInfo, string? otp, string? onBoardingRadiusState, int extraTimeout) =>
        Fetcher.OnBoardWithOtpAsync(provider, claimsToken, deviceInfo, otp, onBoardingRadiusState, extraTimeout);

    public Task<ClaimsToken> GetOtpAuthenticationClaimsTokenAsync(ClaimsToken? claimsToken, OtpRequestInformation info) => Fetcher.GetOtpAuthenticationClaimsTokenAsync(claimsToken, info);

    public Task<ClaimsToken> GetEnterPasswordClaimsTokenAsync(ClaimsToken? claimsToken, EnterPasswordInfo info) => Fetcher.GetEnterPasswordClaimsTokenAsync(claimsToken, info);

    public Task<string> SignVpnCertificateAsync(ClaimsToken? claimsToken, string rsaPublicKey) => Fetcher.SignVpnCertificateAsync(claimsToken, rsaPublicKey);

    /// <summary>
    /// Fetched over a connection that accepts any certificate: the caller checks the fingerprint
    /// of what comes back before trusting it.
    /// </summary>
    public async Task<string> GetCaCertificateAsync(ControllerUrl controllerUrl)
    {
        // A fetcher with no CA, disposed on return; it does not touch the stored fetcher, so this
        // works before initialization.
        using var fetcher = CreateFetcher(controllerUrl, null, ApiVersion);
        return await fetcher.GetCaCertificateAsync().ConfigureAwait(false);
    }

    public Task<string> GetNextCaCertificateAsync(ClaimsToken? claimsToken) => Fetcher.GetNextCaCertificateAsync(claimsToken);

    public Task UploadLogsAsync(ClaimsToken? claimsToken, string zipPath, string id, string hostname) => Fetcher.UploadLogsAsync(claimsToken, zipPath, id, hostname);

    public Task LogOutAsync(ClaimsToken? claimsToken) => Fetcher.LogOutAsync(claimsToken);
}
