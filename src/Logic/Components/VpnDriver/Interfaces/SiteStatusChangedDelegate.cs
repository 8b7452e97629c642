namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

using Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// Carries the sites with their statuses and both addresses as text.
/// </summary>
public delegate void SiteStatusChangedDelegate(Sites sites, string ip4, string ip6);
