namespace Shared.Client.Types.RsaKey;

/// <summary>
/// An RSA key pair as PEM texts: the public key (SubjectPublicKeyInfo) and the private key (PKCS#8).
/// </summary>
public class RsaKeyPair
{
    public RsaKeyPair(string publicKey, string privateKey)
    {
        PublicKey = publicKey;
        PrivateKey = privateKey;
    }

    public string PublicKey { get; }

    public string PrivateKey { get; }
}
