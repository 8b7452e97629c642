/*
 * A named entitlement. Its policy-name list and its app-shortcut list both start empty.
 */
namespace Shared.Client.Model.Types;

using Shared.Client.Logic.Components.ControlChannel.Contracts;

public class Entitlement
{
    public string? Name { get; set; }

    public List<string> PolicyNames { get; set; } = new();

    public List<AppContract> AppShortcuts { get; set; } = new();
}
