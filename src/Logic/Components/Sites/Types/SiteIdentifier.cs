namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// A site as a gateway knows it: its id from the entitlement token and its name.
/// </summary>
public class SiteIdentifier
{
    public string? Id { get; set; }

    public string Name { get; set; }
}
