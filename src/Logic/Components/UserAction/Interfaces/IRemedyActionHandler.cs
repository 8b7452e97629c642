/*
 * These are the controller calls behind remedy and renewal prompts. A second-factor seed is set up
 * first, and the code the user enters is then validated against that seed. Password remedies are
 * validated separately. A provider is fetched by id when a remedy names a provider other than the
 * session's own.
 */
namespace Shared.Client.Logic.Components.UserAction.Interfaces;

using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

/// <summary>
/// The controller calls that answer a remedy or renew the claims token with a second factor.
/// </summary>
public interface IRemedyActionHandler
{
    Task<(bool Succeed, IOtpSeed Seed)> InitializeOtpSeedAsync(IdentityProvider identityProvider, Guid providerId);

    /// <summary>
    /// isCanceled lets the caller report that the prompt has gone away.
    /// </summary>
    Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled);

    Task<(bool Succeed, ErrorMessage Error)> ValidateEnterPasswordAsync(EnterPasswordInfo info);

    Task<ProviderNameObject> FetchIdentityProviderByIdAsync(Guid id);

    Task<IOtpSeed> InitializeOnBoardingOtpSeedAsync(IdentityProvider provider);

    Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider, IOtpSeed seed, string otp, Func<bool> isCanceled);
}
