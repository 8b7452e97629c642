namespace Shared.Client.Logic.Components.Sites;

using Shared.Base.Types;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Tokens;

public class SitesLogic
{
    public LogicStatus Status { get; set; }

    public event Func<Task<bool>>? OnAllSitesUnavailableAsync;

    public Task SynchronizeSitesAsync(Sites? sites, bool suspendSites, Time currentTime) => throw new NotImplementedException();

    public void ResetAllSitesDownTimeStamp() => throw new NotImplementedException();

    public SessionLogic.ConnectedSitesStatus GetConnectedSites() => throw new NotImplementedException();

    public List<SiteDefinition>? GetSites() => throw new NotImplementedException();

    public void NotifySitesUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites) => throw new NotImplementedException();

    public void UpdateSiteUuids(List<EntitlementToken> entitlementTokens) => throw new NotImplementedException();

    public ValueTask DisposeAsync() => throw new NotImplementedException();
}
