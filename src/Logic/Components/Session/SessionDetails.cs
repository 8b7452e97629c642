namespace Shared.Client.Logic.Components.Session;

public class SessionDetails
{
    public bool PortalBannerShown { get; set; }
}
