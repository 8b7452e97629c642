namespace Shared.Client.Logic.IdentityProviders;

using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// An identity provider of a controller, by the type the controller gives it: credentials (user
/// name and password), SAML or certificate. It holds what the user signs in with.
/// </summary>
public abstract class IdentityProvider
{
    protected IdentityProvider(ProviderNameObject details)
    {
        Id = details.Id;
        Name = details.Name;
    }

    public Guid Id { get; }

    public string? Name { get; }

    public abstract string Type { get; }

    /// <summary>
    /// True when signing in needs the user, because nothing to sign in with is held.
    /// </summary>
    public abstract bool RequireUiAction { get; }

    /// <summary>
    /// Forgets what was signed in with, once it has been used (or rejected).
    /// </summary>
    public abstract void DiscardToken();

    public LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = new LoginContract { ProviderName = Name, DeviceId = deviceInfo?.DeviceId, Hostname = deviceInfo?.Hostname };
        FillAuthenticationContract(contract);
        return contract;
    }

    protected abstract void FillAuthenticationContract(LoginContract contract);

    public ProviderNameObject ToContract() => new() { Id = Id, Name = Name, Type = Type };

    /// <summary>
    /// The provider of the controller's type; an unknown type is taken as credentials.
    /// </summary>
    public static IdentityProvider CreateDefaultProviderFromContract(ProviderNameObject providerDetails) => providerDetails.Type?.ToLowerInvariant() switch
    {
        "saml" => new SamlProvider(providerDetails),
        "certificate" => new CertificateIdentityProvider(providerDetails),
        _ => new CredentialProvider(providerDetails),
    };

    public override string ToString() => $"{Type} '{Name}'";
}
