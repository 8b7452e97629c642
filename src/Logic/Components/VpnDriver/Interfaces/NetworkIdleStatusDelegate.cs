namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

/// <summary>
/// secondsIdle is unsigned; VpnDriverLogic raises its own event with the same value.
/// </summary>
public delegate void NetworkIdleStatusDelegate(uint secondsIdle);
