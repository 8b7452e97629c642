/*
 * Site statuses by site name; the sites logic copies them when not null.
 */
namespace Shared.Client.Logic.Components.Sites.Types;

public class Sites
{
    public Dictionary<string, SiteStatus>? Statuses { get; set; } = new();
}
