namespace Shared.Client.Model.Types;

public class Entitlement
{
    public List<string> PolicyNames { get; set; }
}
