/*
 * A subscription to network changes, ended by disposing it; it declares nothing else.
 */
namespace Shared.Client.Logic.Components.DeviceNetwork;

public interface INetworkChangeSubscription : IDisposable
{
}
