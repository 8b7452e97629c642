namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// The user's sign-in certificate and the PIN that unlocks it, when the PIN is cached.
/// </summary>
public class SecureCertificate
{
    public string? Pin { get; set; }

    public void RemoveCertificatePin() => Pin = null;
}
