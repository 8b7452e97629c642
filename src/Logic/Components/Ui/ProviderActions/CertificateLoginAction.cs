namespace Shared.Client.Logic.Components.Ui.ProviderActions;

using Shared.Client.Logic.IdentityProviders;

/// <summary>
/// The sign-in prompt of a certificate provider: the certificates of the user's store to choose
/// from (loginCertificateAsync names one by its thumbprint).
/// </summary>
public class CertificateLoginAction : LoginAction
{
    private readonly string? _certificateFolder;

    public CertificateLoginAction(string? text, string? certificateFolder) : base("LoginCertificate", text)
    {
        _certificateFolder = certificateFolder;
        Refresh();
    }

    public IReadOnlyList<SecureCertificate> Certificates { get; private set; } = [];

    /// <summary>
    /// Reads the store again.
    /// </summary>
    public IReadOnlyList<SecureCertificate> Refresh() => Certificates = SecureCertificate.FindAll(_certificateFolder);
}
