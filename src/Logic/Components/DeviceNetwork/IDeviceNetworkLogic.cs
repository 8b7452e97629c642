/*
 * Contract for device network monitoring; every member except the events and Dispose has a no-op
 * default, so implementers may omit them.
 */
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public interface IDeviceNetworkLogic : IDisposable
{
    event Func<Task>? OnSuspendAsync;
    event Resume? OnResume;
    event IpAddressChange? OnIpAddressChange;

    Task InitializeAsync() => Task.CompletedTask;
    Task ProcessAsync(Time currentTime) => Task.CompletedTask;
    void ResetTimeout(int? addSeconds = null) { }
}
