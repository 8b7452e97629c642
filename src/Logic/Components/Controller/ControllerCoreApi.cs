namespace Shared.Client.Logic.Components.Controller;

using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;

public class ControllerCoreApi
{
    public ControllerCoreApi(OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
    {
    }

    public bool IsInitialized { get; set; }

    public ControllerUrl? ControllerUrl { get; set; }

    public void CleanUp() => throw new NotImplementedException();

    public void ResetConnection() => throw new NotImplementedException();

    public Task InitializeAsync(ControllerUrl controllerUrl, string? caCertificate) => throw new NotImplementedException();

    public Task ReinitializeFetcherAsync(ControllerUrl controllerUrl, int apiVersion, string? caCertificate) => throw new NotImplementedException();

    public Task<ProviderNameObject> GetIdentityProviderByNameAsync(string name) => throw new NotImplementedException();

    public Task<ProviderNameObject> GetIdentityProviderByIdAsync(Guid id) => throw new NotImplementedException();

    public Task<List<DeviceScriptFileContract>> DownloadScriptsAsync(ClaimsToken? claimsToken, IEnumerable<string> scriptsToDownload) => throw new NotImplementedException();

    public Task<AuthenticationData> GetClaimsTokenAsync(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken? claimsToken, string? onBoardingCookie) => throw new NotImplementedException();

    public Task<ClaimsToken> RefreshClaimsTokenAsync(ClaimsToken? claimsToken) => throw new NotImplementedException();

    public Task<AuthorizationData> AuthorizeAsync(ClaimsToken? claimsToken, DeviceClaimsToken? deviceClaimsToken) => throw new NotImplementedException();

    public Task<IOtpSeed> InitializeOtpSeedAsync(ClaimsToken? claimsToken, Guid providerId, string? password) => throw new NotImplementedException();

    public Task<IOtpSeed> InitializeOnBoardingOtpSeedAsync(IdentityProvider provider, DeviceInfo deviceInfo) => throw new NotImplementedException();

    public Task<AuthenticationData> OnBoardWithOtpAsync(IdentityProvider provider, ClaimsToken? claimsToken, DeviceInfo deviceInfo, string? otp, string? onBoardingRadiusState, int extraTimeout) => throw new NotImplementedException();

    public Task<ClaimsToken> GetOtpAuthenticationClaimsTokenAsync(ClaimsToken? claimsToken, OtpRequestInformation info) => throw new NotImplementedException();

    public Task<ClaimsToken> GetEnterPasswordClaimsTokenAsync(ClaimsToken? claimsToken, EnterPasswordInfo info) => throw new NotImplementedException();

    public Task<string> SignVpnCertificateAsync(ClaimsToken? claimsToken, string rsaPublicKey) => throw new NotImplementedException();

    public Task<string> GetCaCertificateAsync(ControllerUrl controllerUrl) => throw new NotImplementedException();

    public Task<string> GetNextCaCertificateAsync(ClaimsToken? claimsToken) => throw new NotImplementedException();

    public Task UploadLogsAsync(ClaimsToken? claimsToken, string zipPath, string id, string hostname) => throw new NotImplementedException();

    public Task LogOutAsync(ClaimsToken? claimsToken) => throw new NotImplementedException();
}
