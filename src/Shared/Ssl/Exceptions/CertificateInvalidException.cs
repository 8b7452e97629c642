namespace Shared.Ssl.Exceptions;

public class CertificateInvalidException : Exception
{
    public CertificateInvalidException(bool isCertificateExpired)
    {
    }

    public bool InvalidCa { get; set; }
}
