namespace Shared.Client.Logic.Components.Sites;

using Shared.Base.Types;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Tokens;

/// <summary>
/// The sites of a signed-in session. Until sites are connected through their gateways (sites
/// issue) it holds none: with nothing to connect, every site counts as connected.
/// </summary>
public class SitesLogic
{
    public LogicStatus Status { get; set; }

    public event Func<Task<bool>>? OnAllSitesUnavailableAsync;

    public Task SynchronizeSitesAsync(Sites? sites, bool suspendSites, Time currentTime) => Task.CompletedTask;

    public void ResetAllSitesDownTimeStamp()
    {
    }

    public SessionLogic.ConnectedSitesStatus GetConnectedSites() => SessionLogic.ConnectedSitesStatus.All;

    public List<SiteDefinition>? GetSites() => new();

    public void NotifySitesUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
    {
    }

    public void UpdateSiteUuids(List<EntitlementToken> entitlementTokens)
    {
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
