namespace Shared.Client.Logic.Components.Controller.Contracts;

public class OnDemandClaimContract
{
    public string Command { get; set; }
}
