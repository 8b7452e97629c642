namespace Shared.Client.Logic.Provider;

using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;

public class SiteStatusProvider : ISiteStatusProvider, IDisposable
{
    public event Action<string>? OnVpndDisconnected;

    public bool Suspended { get; set; }

    public void UpdateSiteConfig() => throw new NotImplementedException();

    public bool GetSitesOnChange(out Sites? sitesOnChange) => throw new NotImplementedException();

    public void Dispose() => throw new NotImplementedException();
}
