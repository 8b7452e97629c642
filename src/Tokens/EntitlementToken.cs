namespace Shared.Client.Tokens;

using System.Text.Json.Serialization;
using Shared.Client.Model.Types;

/// <summary>
/// One site's entitlement token (a JWT) and what its payload says.
/// </summary>
public class EntitlementToken
{
    [JsonIgnore]
    public string Token { get; set; }

    public SiteInfo SiteInfo { get; set; } = new();

    public EntitlementTokenInfo TokenInfo { get; set; }

    public SiteEntitlements SiteEntitlements { get; set; } = new();
}
