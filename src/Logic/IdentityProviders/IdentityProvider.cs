namespace Shared.Client.Logic.IdentityProviders;

using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

public abstract class IdentityProvider
{
    public string? Name { get; set; }

    public bool RequireUiAction { get; set; }

    public void DiscardToken() => throw new NotImplementedException();

    public LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo) => throw new NotImplementedException();

    public static IdentityProvider CreateDefaultProviderFromContract(ProviderNameObject providerDetails) => throw new NotImplementedException();
}
