namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

/// <summary>
/// Declares no members; implementing it adds no obligations to a type.
/// </summary>
public interface IVpnDriver
{
}
