namespace Shared.Client.Logic.Provider;

using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// The site state of a signed-in session: whether it is suspended, and whether the site
/// configuration changed since the sites logic last took it.
/// </summary>
public class SiteStatusProvider : ISiteStatusProvider, IDisposable
{
    private readonly object _lock = new();
    private readonly Sites _sites = new();
    private bool _siteConfigChanged;

    public event Action<string>? OnVpndDisconnected;

    public bool Suspended { get; set; }

    /// <summary>
    /// Marks the site configuration as changed, so the next tick synchronizes the sites.
    /// </summary>
    public void UpdateSiteConfig()
    {
        lock (_lock)
        {
            _siteConfigChanged = true;
        }
    }

    /// <summary>
    /// True once per change; sitesOnChange is then the sites to synchronize, otherwise null.
    /// </summary>
    public bool GetSitesOnChange(out Sites? sitesOnChange)
    {
        lock (_lock)
        {
            sitesOnChange = _siteConfigChanged ? _sites : null;
            var changed = _siteConfigChanged;
            _siteConfigChanged = false;
            return changed;
        }
    }

    public void Dispose()
    {
        OnVpndDisconnected = null;
    }
}
