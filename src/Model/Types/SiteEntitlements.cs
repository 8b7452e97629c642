namespace Shared.Client.Model.Types;

using Shared.Client.Logic.Components.Controller.Contracts;

public class SiteEntitlements
{
    public int TotalCount { get; set; }

    public List<Entitlement> Entitlements { get; set; }

    public List<BrokeredEntitlementContract> BrokeredEntitlements { get; set; }

    public string ToEntitlementLogString() => throw new NotImplementedException();
}
