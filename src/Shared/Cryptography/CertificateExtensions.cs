using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Cryptography;

public static class CertificateExtensions
{
    /// <summary>
    /// Lower-case hex SHA-256 of the DER encoding of a PEM certificate (its fingerprint).
    /// </summary>
    public static string GetSha256ThumbprintLower(this string certificate)
    {
        using var x509 = X509Certificate2.CreateFromPem(certificate);
        return Convert.ToHexStringLower(SHA256.HashData(x509.RawData));
    }
}
