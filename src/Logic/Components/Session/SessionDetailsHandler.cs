namespace Shared.Client.Logic.Components.Session;

using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Tokens;

public class SessionDetailsHandler
{
    public event Action? OnSessionDetailsUpdated;

    public event Action<List<string>, List<string>>? OnSitesUnreachableUpdated;

    public event Action? OnWebStatusUpdated;

    public SessionDetails SessionDetails { get; set; }

    public void OnNewClaimsToken(AuthenticationData? authenticationData) => throw new NotImplementedException();

    public void OnClaimsTokenExpired() => throw new NotImplementedException();

    public Task OnNewEntitlementTokensAsync(AuthorizationData? authorizationData) => throw new NotImplementedException();

    public void OnPortalBannerShown() => throw new NotImplementedException();

    public void Suspend(bool byPolicy) => throw new NotImplementedException();

    public void Resume() => throw new NotImplementedException();

    public void UpdateSites(List<SiteDefinition> sites) => throw new NotImplementedException();

    public void CleanUp() => throw new NotImplementedException();

    public object GetEntitlementsContracts() => throw new NotImplementedException();
}
