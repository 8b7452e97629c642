/*
 * The logic of one gateway: Process drives it with the current time, while it reports its
 * connection state and whether it needs an update, and it is told which sites are unreachable.
 */
namespace Shared.Client.Logic.Components.Gateway.Interfaces;

using Shared.Base.Types;
using Shared.Client.Logic.Components.Sites.Types;

public interface IGatewayLogic : IDisposable
{
    string GatewayName { get; }

    bool IsConnected { get; }

    bool NeedsUpdate { get; }

    void ForceReconnect();

    void Process(Time currentTime);

    void NotifySitesUnreachableUpdated(IEnumerable<SiteIdentifier> unreachableSites);
}
