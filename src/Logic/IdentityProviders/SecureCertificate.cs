namespace Shared.Client.Logic.IdentityProviders;

public class SecureCertificate
{
    public void RemoveCertificatePin() => throw new NotImplementedException();
}
