namespace Shared.Client.Logic.IdentityProviders;

using Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Signs in with the SAML response that the sign-in through the browser gave.
/// </summary>
public class SamlProvider : IdentityProvider
{
    public SamlProvider(ProviderNameObject details) : base(details)
    {
    }

    public override string Type => "Saml";

    public string? SamlResponse { get; set; }

    public override bool RequireUiAction => SamlResponse == null;

    public override void DiscardToken() => SamlResponse = null;

    protected override void FillAuthenticationContract(LoginContract contract) => contract.SamlResponse = SamlResponse;
}
