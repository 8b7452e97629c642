namespace Shared.Client.Logic.Components.Sites;

using Shared.Base.Types;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Vpn;

/// <summary>
/// The sites of a signed-in session: one gateway logic (control channel to the gateway the site's
/// tunnel runs through) for each site of the entitlement tokens, none while suspended. A site counts
/// as connected once its gateway logic has logged in, while its tunnel is not down. When no site has
/// been connected for a while, the session hears that all sites are unavailable (again a while later
/// each time it declines).
/// </summary>
public class SitesLogic
{
    public const double AllSitesUnavailableSeconds = 60;

    private readonly ITokenProvider _tokenProvider;
    private readonly ISiteStatusProvider _siteStatusProvider;
    private readonly IGatewayLogicFactory _gatewayLogicFactory;
    private readonly Dictionary<string, IGatewayLogic> _gatewayLogics = new();
    private Dictionary<string, string> _siteIds = new();
    private Dictionary<string, SiteStatus> _statuses = new();
    private List<SiteIdentifier>? _unreachableSites;
    private Time? _allSitesDownSince;
    private bool _allSitesUnavailableRaised;

    public SitesLogic(ITokenProvider tokenProvider, ISiteStatusProvider siteStatusProvider, IGatewayLogicFactory gatewayLogicFactory)
    {
        _tokenProvider = tokenProvider;
        _siteStatusProvider = siteStatusProvider;
        _gatewayLogicFactory = gatewayLogicFactory;
    }

    private readonly Dictionary<string, ClientAppSource> _clientAppSources = new();

    /// <summary>The apps the gateways announce, each site's own.</summary>
    public IEnumerable<ClientApp> ClientApps => _clientAppSources.Values.SelectMany(source => source.ClientApps);

    public LogicStatus Status => _gatewayLogics.Values.Any(logic => logic.NeedsUpdate) ? LogicStatus.Working : LogicStatus.Idle;

    public event Func<Task<bool>>? OnAllSitesUnavailableAsync;

    /// <summary>
    /// Takes the site statuses when given, makes the gateway logics match the entitled sites (none
    /// while suspended) and runs them.
    /// </summary>
    public async Task SynchronizeSitesAsync(Sites? sites, bool suspendSites, Time currentTime)
    {
        if (sites?.Statuses != null)
        {
            _statuses = new(sites.Statuses);
        }

        var wanted = _siteStatusProvider.Suspended ? new() : WantedGateways();
        foreach (var (site, logic) in _gatewayLogics.Where(entry => wanted.GetValueOrDefault(entry.Key) != entry.Value.GatewayName).ToList())
        {
            Log.Info($"Site '{site}' leaves gateway '{logic.GatewayName}'.");
            logic.Dispose();
            _gatewayLogics.Remove(site);
        }

        foreach (var (site, gateway) in wanted.Where(entry => !_gatewayLogics.ContainsKey(entry.Key)))
        {
            if (_gatewayLogicFactory.CreateGatewayLogic(site, gateway, $"{site}/{gateway}", _clientAppSources.TryGetValue(site, out var source) ? source : _clientAppSources[site] = new()) is { } logic)
            {
                if (_unreachableSites != null)
                {
                    logic.NotifySitesUnreachableUpdated(_unreachableSites);
                }

                _gatewayLogics[site] = logic;
            }
        }

        foreach (var logic in _gatewayLogics.Values)
        {
            logic.Process(currentTime);
        }

        await CheckAllSitesUnavailableAsync(wanted.Count > 0, currentTime).ConfigureAwait(false);
    }

    public void ResetAllSitesDownTimeStamp()
    {
        _allSitesDownSince = null;
        _allSitesUnavailableRaised = false;
    }

    public SessionLogic.ConnectedSitesStatus GetConnectedSites()
    {
        var sites = _siteStatusProvider.Suspended ? 0 : WantedGateways().Count;
        var connected = _gatewayLogics.Keys.Count(IsConnected);
        return connected >= sites ? SessionLogic.ConnectedSitesStatus.All
            : connected > 0 ? SessionLogic.ConnectedSitesStatus.Partially
            : SessionLogic.ConnectedSitesStatus.None;
    }

    /// <summary>
    /// The entitled sites, each Connected (its gateway logic logged in), Disconnected (suspended, or
    /// its tunnel failed with an error) or Connecting.
    /// </summary>
    public List<SiteDefinition>? GetSites() => _tokenProvider.AuthorizationData?.Tokens?.Where(token => token.SiteInfo.Name != null).Select(token =>
    {
        var site = SiteParser.CreateSite(token, null);
        var status = _statuses.GetValueOrDefault(site.Name);
        site.Status = IsConnected(site.Name) ? "Connected"
            : _siteStatusProvider.Suspended || status is { SiteState: SiteState.Disconnected, VpnErrorCode: not VpnErrorCode.None } ? "Disconnected"
            : "Connecting";
        return site;
    }).ToList();

    public void NotifySitesUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
    {
        _unreachableSites = unreachableSites.Select(name => new SiteIdentifier { Id = _siteIds.GetValueOrDefault(name), Name = name }).ToList();
        foreach (var logic in _gatewayLogics.Values)
        {
            logic.NotifySitesUnreachableUpdated(_unreachableSites);
        }
    }

    public void UpdateSiteUuids(List<EntitlementToken> entitlementTokens)
    {
        _siteIds = entitlementTokens.Where(token => token.SiteInfo.Name != null).GroupBy(token => token.SiteInfo.Name).ToDictionary(group => group.Key, group => group.First().SiteInfo.Id);
    }

    public ValueTask DisposeAsync()
    {
        foreach (var logic in _gatewayLogics.Values)
        {
            logic.Dispose();
        }

        _gatewayLogics.Clear();
        return ValueTask.CompletedTask;
    }

    /// <summary>Site name to the name of its first gateway.</summary>
    private Dictionary<string, string> WantedGateways() =>
        (_tokenProvider.AuthorizationData?.Tokens ?? new())
        .Select(token => (token.SiteInfo.Name, Gateway: token.SiteInfo.Gateways?.FirstOrDefault(gateway => gateway.Name != null && gateway.Host != null)?.Name))
        .Where(site => site.Name != null && site.Gateway != null)
        .GroupBy(site => site.Name)
        .ToDictionary(group => group.Key, group => group.First().Gateway!);

    private async Task CheckAllSitesUnavailableAsync(bool hasSites, Time currentTime)
    {
        if (!hasSites || _gatewayLogics.Keys.Any(IsConnected))
        {
            ResetAllSitesDownTimeStamp();
            return;
        }

        _allSitesDownSince ??= currentTime;
        if (_allSitesUnavailableRaised || (currentTime - _allSitesDownSince.Value).Seconds < AllSitesUnavailableSeconds)
        {
            return;
        }

        Log.Warn("No site has been reachable for a while.");
        _allSitesUnavailableRaised = await AsyncEvent.InvokeAsync(OnAllSitesUnavailableAsync).ConfigureAwait(false);
        _allSitesDownSince = currentTime;
    }

    private bool IsConnected(string site) =>
        _gatewayLogics.GetValueOrDefault(site)?.IsConnected == true && _statuses.GetValueOrDefault(site)?.SiteState != SiteState.Disconnected;
}
