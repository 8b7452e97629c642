namespace Shared.Client.Logic.IdentityProviders;

using Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Signs in with data signed by the user's certificate.
/// </summary>
public class CertificateIdentityProvider : IdentityProvider
{
    public CertificateIdentityProvider(ProviderNameObject details) : base(details)
    {
    }

    public override string Type => "Certificate";

    public SecureCertificate? SecureCertificate { get; set; }

    public string? SignedData { get; set; }

    public override bool RequireUiAction => SignedData == null;

    public override void DiscardToken() => SignedData = null;

    /// <summary>
    /// Signs the proof for the controller of <paramref name="controllerUrl"/> (its address and the
    /// time, so a proof is not taken elsewhere or later) with the selected certificate; its PIN is
    /// forgotten afterwards unless <paramref name="keepPin"/>.
    /// </summary>
    public string SignProof(Uri? controllerUrl, bool keepPin)
    {
        var certificate = SecureCertificate ?? throw new InvalidOperationException("No certificate is selected.");
        var proof = certificate.Sign($"{controllerUrl?.Host}:{controllerUrl?.Port}|{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");
        if (!keepPin)
        {
            certificate.RemoveCertificatePin();
        }

        return proof;
    }

    protected override void FillAuthenticationContract(LoginContract contract) => contract.SignedData = SignedData;
}
