/*
 * Answer to a password remedy: the remedy's properties plus a password, SAML token, ID token or
 * signed proof.
 */
namespace Shared.Client.Logic.Components.UserAction.Types;

public class EnterPasswordInfo
{
    public RemedyProperties? RemedyProperties { get; set; }

    public string? Password { get; set; }

    public string? SamlToken { get; set; }

    public string? IdToken { get; set; }

    public string? SignedData { get; set; }
}
