namespace Shared.Client.Logic.Components.Sites.Types;

public class SiteIdentifier
{
    public string Name { get; set; }
}
