/*
 * Asks asynchronously for a VPN certificate signed for an RSA public key.
 */
namespace Shared.Client.Logic.Provider.Interfaces;

public interface IVpnCertificateFetcher
{
    Task<string> SignVpnCertificateAsync(string rsaPublicKey);
}
