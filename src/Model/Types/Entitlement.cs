namespace Shared.Client.Model.Types;

public class Entitlement
{
    public string? Name { get; set; }

    public List<string> PolicyNames { get; set; } = new();
}
