namespace Shared.Client.Logic.Components.Controller.Types;

using Shared.Client.Spa;

/// <summary>
/// The controller's base address and the single packet authorization settings of its profile.
/// </summary>
public class ControllerUrl
{
    public ControllerUrl(Uri url, SpaConfig? spa)
    {
        Url = url;
        Spa = spa;
    }

    public Uri? Url { get; }

    public SpaConfig? Spa { get; }

    public override string ToString() => Url?.ToString() ?? "";
}
