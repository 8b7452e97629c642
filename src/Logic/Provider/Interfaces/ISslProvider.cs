/*
 * Makes an RSA key pair, then combines it with a signed certificate into one string.
 */
namespace Shared.Client.Logic.Provider.Interfaces;

using Shared.Client.Types.RsaKey;

public interface ISslProvider
{
    RsaKeyPair GenerateKeyPair();

    string CreateCertificate(RsaKeyPair rsaKeyPair, string signedCertificate);
}
