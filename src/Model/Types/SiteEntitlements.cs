/*
 * The counts and lists of one site's entitlements, plus a one-line log summary.
 */
namespace Shared.Client.Model.Types;

using Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The entitlements one site grants the user.
/// </summary>
public class SiteEntitlements
{
    public int TotalCount { get; set; }

    public List<Entitlement> Entitlements { get; set; } = new();

    public List<BrokeredEntitlementContract> BrokeredEntitlements { get; set; } = new();

    /// <summary>
    /// TotalCount comes from the property, not from the list. For example, 3 with entitlements A
    /// and B and none brokered gives "3 entitlement(s): A, B; 0 brokered."
    /// </summary>
    public string ToEntitlementLogString() =>
        $"{TotalCount} entitlement(s): {string.Join(", ", Entitlements.Select(entitlement => entitlement.Name))}; {BrokeredEntitlements.Count} brokered.";
}
