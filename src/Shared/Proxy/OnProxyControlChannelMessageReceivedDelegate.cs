/*
 * Callback signature for a control channel message of one site; the message may be null.
 */
namespace Shared.Proxy;

public delegate void OnProxyControlChannelMessageReceivedDelegate(string siteId, object? message);
