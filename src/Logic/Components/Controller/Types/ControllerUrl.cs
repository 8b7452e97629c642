namespace Shared.Client.Logic.Components.Controller.Types;

using Shared.Client.Spa;

public class ControllerUrl
{
    public ControllerUrl(Uri url, SpaConfig? spa)
    {
    }

    public Uri? Url { get; set; }
}
