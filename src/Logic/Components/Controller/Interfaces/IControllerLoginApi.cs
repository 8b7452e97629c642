/*
 * Initializes the controller for signing in from its address, the profile's CA fingerprint and the
 * next CA's fingerprint. It returns the named identity provider and possibly a new certificate
 * with its fingerprint.
 */
namespace Shared.Client.Logic.Components.Controller.Interfaces;

using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;

public interface IControllerLoginApi : IDisposable
{
    Task<(IdentityProvider identityProvider, string? newCertificate, string? newCertificateFingerprint)> InitializeControllerAsync(ControllerUrl controllerUrl, string caFingerprint, string identityProviderName, string nextCaFingerprint);
}
