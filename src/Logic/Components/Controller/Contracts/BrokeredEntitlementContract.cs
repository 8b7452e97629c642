namespace Shared.Client.Logic.Components.Controller.Contracts;

public class BrokeredEntitlementContract
{
    public List<string> PolicyNames { get; set; }
}
