namespace Shared.Client.Resources;

/// <summary>
/// The texts a sign-in shows; an identity provider may word them its own way.
/// </summary>
public class AuthenticationDisplayMessages
{
    public string AuthenticationFailed { get; init; } = I18NHelper.Localize(nameof(AuthenticationFailed));
}
