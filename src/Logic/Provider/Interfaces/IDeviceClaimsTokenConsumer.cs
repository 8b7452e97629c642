/*
 * Exposes a nullable device claims token and an event that carries each update.
 */
namespace Shared.Client.Logic.Provider.Interfaces;

using Shared.Client.Tokens;

public interface IDeviceClaimsTokenConsumer
{
    event Action<DeviceClaimsToken?>? DeviceClaimsUpdated;

    DeviceClaimsToken? DeviceClaimsToken { get; }
}
