namespace Shared.Client.Logic.Provider;

using Shared.Base.Stream;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;

/// <summary>
/// The sites of a signed-in session between the VPN driver and the sites logic: the site config to
/// deploy (from the entitlement tokens and the VPN certificate, none while suspended), the site
/// statuses the driver reports, the site control channels, and sites whose tunnel dropped.
/// </summary>
public class SiteStatusProvider : ISiteStatusProvider, IDisposable
{
    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    private readonly object _lock = new();
    private Sites _sites = new();
    private bool _sitesChanged;
    private SiteConfig? _siteConfig;
    private (List<EntitlementToken>? Tokens, string? Certificate, string? Ca) _siteConfigSource;

    public SiteStatusProvider(ITokenProvider tokenProvider, ICertificateProvider certificateProvider)
    {
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
        _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdatedAsync;
    }

    public event Action<string>? OnVpndDisconnected;

    public bool Suspended { get; set; }

    /// <summary>The control channels of the sites, one text message channel per site name.</summary>
    public TextMessageCommunicationFactory Communication { get; } = new();

    /// <summary>
    /// Builds the site config again on the next read and makes the sites synchronize.
    /// </summary>
    public void UpdateSiteConfig()
    {
        lock (_lock)
        {
            _siteConfigSource = default;
            _sitesChanged = true;
        }
    }

    /// <summary>
    /// The site config to deploy: null while suspended or without sites, VPN certificate or CA; the
    /// same instance as long as none of them changed.
    /// </summary>
    public SiteConfig? GetSiteConfig()
    {
        var authorization = _tokenProvider.AuthorizationData;
        var source = (authorization?.Tokens, _certificateProvider.VpnCertificate, _certificateProvider.CaCertificate);
        lock (_lock)
        {
            if (Suspended || source.Tokens is not { Count: > 0 } tokens || source.VpnCertificate == null || source.CaCertificate == null)
            {
                return _siteConfig = null;
            }

            if (_siteConfig == null || source != _siteConfigSource)
            {
                _siteConfigSource = source;
                _siteConfig = new SiteConfig
                {
                    ClientCertificateP12 = source.VpnCertificate,
                    CaCert = source.CaCertificate,
                    Sites = tokens.Select(token =>
                    {
                        var spa = (_certificateProvider as CertificateProvider)?.GetSpa(token);
                        return SiteParser.CreateSite(token, new SpaConfigWithMode { Name = spa?.Name, Key = spa?.Key });
                    }).ToList(),
                    ProxyAutoConfigUrl = authorization!.ProxyAutoConfigUrl,
                    ProxyAutoConfigUrlPersist = authorization.ProxyAutoConfigPersist,
                };
            }

            return _siteConfig;
        }
    }

    /// <summary>
    /// Takes a copy of the statuses the driver reported.
    /// </summary>
    public void SetSites(Sites sites)
    {
        lock (_lock)
        {
            _sites = new Sites { Statuses = sites.Statuses?.ToDictionary(status => status.Key, status => status.Value) };
            _sitesChanged = true;
        }
    }

    /// <summary>
    /// True once per change; sitesOnChange is then the latest statuses, otherwise null.
    /// </summary>
    public bool GetSitesOnChange(out Sites? sitesOnChange)
    {
        lock (_lock)
        {
            sitesOnChange = _sitesChanged ? _sites : null;
            var changed = _sitesChanged;
            _sitesChanged = false;
            return changed;
        }
    }

    public void NotifyVpndDisconnected(string siteId) => OnVpndDisconnected?.Invoke(siteId);

    public void Dispose()
    {
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdatedAsync;
        OnVpndDisconnected = null;
    }

    /// <summary>
    /// A gateway list may have changed in place (gateway relay), so the config is built again.
    /// </summary>
    private Task HandleEntitlementTokensUpdatedAsync(AuthorizationData authorizationData)
    {
        UpdateSiteConfig();
        return Task.CompletedTask;
    }
}
