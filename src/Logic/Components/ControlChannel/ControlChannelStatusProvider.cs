/*
 * Subscribes to the site status provider's disconnect event in the constructor and unsubscribes in
 * Dispose, so the handler stays attached until the object is disposed. Each disconnect for the
 * matching site is logged and calls ForceReconnect on the gateway logic.
 */
using System;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Extensions;
using Log = Shared.Debug.Log;

namespace Shared.Client.Logic.Components.ControlChannel;

/// <summary>
/// ControlChannelStatusProvider observes for site disconnect in-order to force the gateway logic to reconnect
/// </summary>
public class ControlChannelStatusProvider: IDisposable
{
    private readonly IGatewayLogic _gatewayLogic;
    private readonly string _siteId;
    private readonly string _debugName;
    private readonly ISiteStatusProvider _siteStatusProvider;

    public ControlChannelStatusProvider(string siteId, string debugName, IGatewayLogic gatewayLogic, ISiteStatusProvider siteStatusProvider)
    {
        _siteId = siteId;
        _debugName = debugName;
        _gatewayLogic = gatewayLogic;
        _siteStatusProvider = siteStatusProvider;

        _siteStatusProvider.OnVpndDisconnected += HandleSiteDisconnected;
    }

    public void Dispose()
    {
        _siteStatusProvider.OnVpndDisconnected -= HandleSiteDisconnected;
    }

    private void HandleSiteDisconnected(string siteId)
    {
        // Events for any other site id are ignored.
        if (_siteId != siteId)
        {
            return;
        }

        Log.Info(Log.CreateCallerLog(_debugName, "Site connection lost"));
        // A reconnect is forced on every matching event, and nothing here limits repeats.
        _gatewayLogic.ForceReconnect();
    }
}
