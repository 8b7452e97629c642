namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

/// <summary>
/// message may be a JsonNode; VpnDriverLogic delivers it onward as JSON text.
/// </summary>
public delegate void ControlChannelMessageReceivedDelegate(string siteId, object message);
