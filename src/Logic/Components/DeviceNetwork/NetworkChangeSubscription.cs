/*
 * Wraps the OS NetworkAddressChanged event so a callback runs on each address change and is
 * detached on Dispose; failures to attach or detach are logged as warnings instead of thrown.
 */
using System.Net.NetworkInformation;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.DeviceNetwork;

// Handles subscribe and unsubscribe of NetworkAddressChanged event.
public class NetworkChangeSubscription : INetworkChangeSubscription
{
    private readonly bool _subscribed;

    /// <summary>
    /// Kept so that Dispose removes the same delegate instance that was added.
    /// </summary>
    private readonly NetworkAddressChangedEventHandler _handler;

    public NetworkChangeSubscription(Action onChangeReset)
    {
        _handler = (object? sender, EventArgs args) =>
        {
            onChangeReset();
        };

        try
        {
            NetworkChange.NetworkAddressChanged += _handler;
            _subscribed = true;
        }
        catch (NetworkInformationException e)
        {
            Debug.Log.Warn("Failed to add network address change listener: " + e.GetMessage());
        }
    }

    public void Dispose()
    {
        // Nothing was attached if subscribing failed, so there is nothing to remove.
        if (!_subscribed)
        {
            return;
        }

        try
        {
            NetworkChange.NetworkAddressChanged -= _handler;
        }
        catch (NetworkInformationException e)
        {
            Debug.Log.Warn("Failed to remove network address change listener: " + e.GetMessage());
        }
    }
}
