/*
 * Payload of an update state change: the new state and the update's link.
 */
namespace Shared.Client.Logic.Components.AutoUpdate.Types;

public class UpdateClientResult
{
    public UpdateClientState State { get; set; }

    public string? UpdateLink { get; set; }

    public bool IsUpgradableGnomeSoftware { get; set; }
}
