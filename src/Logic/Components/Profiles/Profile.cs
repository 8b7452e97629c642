namespace Shared.Client.Logic.Components.Profiles;

using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;

public class Profile
{
    public Profile(string name, ControllerUrl controllerUrl, string? caFingerprint, IdentityProvider? identityProvider)
    {
    }

    public Profile(ProfileConfiguration profileConfiguration, IdentityProvider? identityProvider, string? configuringCollective)
    {
    }

    public string Name { get; set; }

    public string? ExtractedId { get; set; }

    public string? Grouping { get; set; }

    public string? CaFingerprint { get; set; }

    public string? ConfiguringCollective { get; set; }

    public ControllerUrl? ControllerUrl { get; set; }

    public IdentityProvider? IdentityProvider { get; set; }

    public string ToLogString() => throw new NotImplementedException();
}
