namespace Shared.Client.Logic.Provider;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Types.RsaKey;

/// <summary>
/// Makes the key pair of the VPN certificate and joins the certificate the controller signed with
/// its private key.
/// </summary>
public class SslProvider : ISslProvider
{
    public RsaKeyPair GenerateKeyPair()
    {
        using var rsa = RSA.Create(2048);
        return new RsaKeyPair(rsa.ExportSubjectPublicKeyInfoPem(), rsa.ExportPkcs8PrivateKeyPem());
    }

    /// <summary>
    /// The signed certificate (PEM) with its private key, as base64 of a PKCS#12 without password,
    /// which the VPN driver reads.
    /// </summary>
    public string CreateCertificate(RsaKeyPair rsaKeyPair, string signedCertificate)
    {
        using var certificate = X509Certificate2.CreateFromPem(signedCertificate, rsaKeyPair.PrivateKey);
        return Convert.ToBase64String(certificate.Export(X509ContentType.Pkcs12));
    }
}
