namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

/// <summary>
/// The error arrives as plain text, not as an exception object.
/// </summary>
public delegate void ErrorDelegate(string message);
