namespace Shared.Client.Logic.Components.Profiles;

using Shared.Client.Logic.Components.Controller.Types;

public class ProfileConfiguration
{
    public ControllerUrl? ControllerUrl { get; set; }

    public string? IdentityProviderName { get; set; }

    public string? CaFingerprint { get; set; }

    public bool IsSameProfileAs(Profile profile) => throw new NotImplementedException();

    public string ToLogString() => throw new NotImplementedException();
}
