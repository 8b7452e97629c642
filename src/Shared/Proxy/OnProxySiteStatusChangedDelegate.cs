/*
 * Callback signature reporting the sites, with optional IPv4 and IPv6 addresses.
 */
namespace Shared.Proxy;

using Shared.Client.Logic.Components.Sites.Types;

public delegate void OnProxySiteStatusChangedDelegate(Sites sites, string? ip4, string? ip6);
