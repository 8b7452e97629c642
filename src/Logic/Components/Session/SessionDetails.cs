namespace Shared.Client.Logic.Components.Session;

using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Model.Types;

/// <summary>
/// What the UI shows about the signed-in session.
/// </summary>
public class SessionDetails
{
    public bool PortalBannerShown { get; set; }

    /// <summary>
    /// The signed-in user, from the claims token; null while signed out.
    /// </summary>
    public string? Username { get; set; }

    public bool Suspended { get; set; }

    /// <summary>
    /// Suspended by policy (trusted network), so no reconnect or fallback happens.
    /// </summary>
    public bool SuspendedByPolicy { get; set; }

    public List<SiteDefinition> Sites { get; set; } = new();

    /// <summary>
    /// The entitlements of each site the user may reach, by site name, from the latest entitlement
    /// tokens.
    /// </summary>
    public Dictionary<string, SiteEntitlements> Entitlements { get; set; } = new();
}
