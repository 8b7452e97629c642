namespace Shared.Client.Logic.Components.Session;

using System.Text.Json.Nodes;

using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Tokens;
using Shared.Utility.Json;

/// <summary>
/// Keeps <see cref="SessionDetails"/> in step with the session's tokens and sites and tells the
/// session when they change, which pushes the state to the UI.
/// </summary>
public class SessionDetailsHandler
{
    private string? _sitesSignature;

    public event Action? OnSessionDetailsUpdated;

    public event Action<List<string>, List<string>>? OnSitesUnreachableUpdated;

    public event Action? OnWebStatusUpdated;

    public SessionDetails SessionDetails { get; } = new();

    public void OnNewClaimsToken(AuthenticationData? authenticationData)
    {
        SessionDetails.Username = authenticationData?.ClaimsToken?.Info?.Username;
        OnWebStatusUpdated?.Invoke();
        OnSessionDetailsUpdated?.Invoke();
    }

    public void OnClaimsTokenExpired() => OnSessionDetailsUpdated?.Invoke();

    public Task OnNewEntitlementTokensAsync(AuthorizationData? authorizationData)
    {
        SessionDetails.Entitlements = (authorizationData?.Tokens ?? new()).Where(token => token.SiteInfo?.Name != null)
            .GroupBy(token => token.SiteInfo.Name).ToDictionary(site => site.Key, site => site.First().SiteEntitlements);
        OnSessionDetailsUpdated?.Invoke();
        return Task.CompletedTask;
    }

    public void OnPortalBannerShown()
    {
        SessionDetails.PortalBannerShown = true;
        OnSessionDetailsUpdated?.Invoke();
    }

    public void Suspend(bool byPolicy)
    {
        SessionDetails.Suspended = true;
        SessionDetails.SuspendedByPolicy = byPolicy;
        OnSessionDetailsUpdated?.Invoke();
    }

    public void Resume()
    {
        SessionDetails.Suspended = false;
        SessionDetails.SuspendedByPolicy = false;
        OnSessionDetailsUpdated?.Invoke();
    }

    /// <summary>
    /// Called on every tick of a signed-in session; the UI hears of it only when the sites changed.
    /// </summary>
    public void UpdateSites(List<SiteDefinition> sites)
    {
        var sitesSignature = string.Join("|", sites.Select(site => $"{site.Name}:{site.Description}:{site.EntitlementCount}:{site.Status}"));
        if (sitesSignature == _sitesSignature)
        {
            return;
        }

        _sitesSignature = sitesSignature;
        SessionDetails.Sites = sites;
        OnSessionDetailsUpdated?.Invoke();
    }

    /// <summary>
    /// Forgets the signed-out session; whether the portal banner was shown is kept.
    /// </summary>
    public void CleanUp()
    {
        SessionDetails.Username = null;
        SessionDetails.Suspended = false;
        SessionDetails.SuspendedByPolicy = false;
        SessionDetails.Sites = new();
        SessionDetails.Entitlements = new();
        _sitesSignature = null;
        OnWebStatusUpdated?.Invoke();
        OnSessionDetailsUpdated?.Invoke();
    }

    /// <summary>
    /// The entitlements by site name, with camelCase names as the UI reads them.
    /// </summary>
    public object GetEntitlementsContracts() => JsonNode.Parse(SessionDetails.Entitlements.ToJson())!;
}
