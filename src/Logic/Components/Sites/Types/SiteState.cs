/*
 * SiteStatus maps the device's word onto these; Disconnected, being first, is the default.
 */
namespace Shared.Client.Logic.Components.Sites.Types;

public enum SiteState
{
    Disconnected,
    Connecting,
    Connected,
}
