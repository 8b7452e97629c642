namespace Shared.Client.Logic.IdentityProviders;

public class CertificateIdentityProvider : IdentityProvider
{
    public SecureCertificate? SecureCertificate { get; set; }
}
