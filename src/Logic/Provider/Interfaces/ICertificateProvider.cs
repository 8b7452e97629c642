/*
 * Declares a holder of CA and VPN certificate text that loads them through a fetcher and secure
 * storage. It can also remove a controller's client certificate and clear login tokens. Callers
 * can only read the VPN certificate.
 */
namespace Shared.Client.Logic.Provider.Interfaces;

using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;

public interface ICertificateProvider
{
    string CaCertificate { get; set; }

    string VpnCertificate { get; }

    CertificationForceUpdate CertificationForceUpdate { get; set; }

    Task<string> RetrieveCaCertificateAsync(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage, bool throwIfNotStoredInSystem);

    Task<bool> RetrieveVpnCertificateAsync(IVpnCertificateFetcher fetcher, ISecureStorage storage, string storageName);

    Task RemoveClientCertificateAsync(ControllerUrl controllerUrl);

    void CleanLoginTokens();
}
