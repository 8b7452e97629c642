namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

/// <summary>
/// siteId names the failed control channel; VpnDriverLogic reports that site as disconnected.
/// </summary>
public delegate void ControlChannelErrorReceivedDelegate(string siteId);
