namespace Shared.Client.Logic.IdentityProviders;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

/// <summary>
/// A sign-in certificate of the user's certificate store and the PIN that unlocks its key, when
/// the PIN is cached. The store is a folder: per certificate a PEM file (readable without the PIN)
/// and a PKCS#12 file of the same name holding the key, protected by the PIN.
/// </summary>
public class SecureCertificate
{
    private readonly string _keyPath;

    private SecureCertificate(X509Certificate2 certificate, string keyPath)
    {
        Thumbprint = certificate.Thumbprint;
        Subject = certificate.Subject;
        _keyPath = keyPath;
        NeedsPin = !TryLoadKey(null, out _);
    }

    public string Thumbprint { get; }

    public string Subject { get; }

    public bool NeedsPin { get; }

    public string? Pin { get; set; }

    /// <summary>
    /// A PIN is asked for: the key needs one and none is cached.
    /// </summary>
    public bool PinRequired => NeedsPin && Pin == null;

    public void RemoveCertificatePin() => Pin = null;

    /// <summary>
    /// The certificates of the store folder that have a key.
    /// </summary>
    public static List<SecureCertificate> FindAll(string? folder)
    {
        var certificates = new List<SecureCertificate>();
        if (folder == null || !Directory.Exists(folder))
        {
            return certificates;
        }

        foreach (var pemPath in Directory.GetFiles(folder, "*.pem"))
        {
            var keyPath = Path.ChangeExtension(pemPath, ".p12");
            if (File.Exists(keyPath))
            {
                using var certificate = X509Certificate2.CreateFromPem(File.ReadAllText(pemPath));
                certificates.Add(new SecureCertificate(certificate, keyPath));
            }
        }

        return certificates;
    }

    /// <summary>
    /// The proof for the controller: the data signed with the key (SHA-256, PKCS#1), together with
    /// the certificate. A wrong PIN throws CryptographicException.
    /// </summary>
    public string Sign(string data)
    {
        if (!TryLoadKey(Pin, out var certificate))
        {
            throw new CryptographicException("The PIN of the certificate is not valid.");
        }

        using (certificate)
        using (var key = certificate!.GetRSAPrivateKey() ?? throw new CryptographicException("The certificate has no RSA key."))
        {
            var signature = key.SignData(Encoding.UTF8.GetBytes(data), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
            {
                ["certificate"] = Convert.ToBase64String(certificate.RawData),
                ["data"] = data,
                ["signature"] = Convert.ToBase64String(signature),
            }));
        }
    }

    private bool TryLoadKey(string? pin, out X509Certificate2? certificate)
    {
        try
        {
            certificate = X509CertificateLoader.LoadPkcs12FromFile(_keyPath, pin, X509KeyStorageFlags.EphemeralKeySet);
            return true;
        }
        catch (CryptographicException)
        {
            certificate = null;
            return false;
        }
    }
}
