namespace Shared.Ssl.Exceptions;

/// <summary>
/// The controller's certificate does not verify. A certificate that is not merely expired means the
/// CA itself does not fit (<see cref="InvalidCa"/>).
/// </summary>
public class CertificateInvalidException : Exception
{
    public CertificateInvalidException(bool isCertificateExpired)
        : base(isCertificateExpired ? "The certificate has expired." : "The certificate is not issued by the expected CA.")
    {
        InvalidCa = !isCertificateExpired;
    }

    public bool InvalidCa { get; }
}
