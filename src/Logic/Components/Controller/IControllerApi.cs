/*
 * The contract of a controller client. It is initialized with the controller's address and CA
 * certificate, and it updates the claims token, entitlement tokens and VPN certificate. It also
 * runs the on-boarding second factor and fetches CA certificates as an ICaCertificateFetcher.
 */
namespace Shared.Client.Logic.Components.Controller;

using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;

public interface IControllerApi : ICaCertificateFetcher
{
    bool IsInitialized { get; }

    Task InitializeAsync(ControllerUrl controllerUrl, string caCertificate);

    Task<bool> MigrateNextCaCertificateAsync();

    Task<ProviderNameObject> FetchIdentityProviderByNameAsync(string name);

    Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider provider);

    Task<AuthorizationData> UpdateEntitlementTokensAsync();

    Task<bool> UpdateVpnCertificateAsync();

    Task<IOtpSeed> InitializeOnBoardingOtpSeedAsync(IdentityProvider provider);

    /// <summary>
    /// The seed is of the type that InitializeOnBoardingOtpSeedAsync returns, and it is passed
    /// together with the one-time password answered for it.
    /// </summary>
    Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider, IOtpSeed seed, string otp, Func<bool> isCanceled);

    void CleanUp();
}
