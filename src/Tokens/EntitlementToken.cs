namespace Shared.Client.Tokens;

using Shared.Client.Model.Types;

public class EntitlementToken
{
    public SiteInfo SiteInfo { get; set; }

    public EntitlementTokenInfo TokenInfo { get; set; }

    public SiteEntitlements SiteEntitlements { get; set; }
}
