/*
 * A gateway control channel: its connection state and the requests the client sends. Login and
 * token updates return a handler to poll, while unreachable sites are sent without one.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Tokens;

public interface IControlChannelClient : IDisposable
{
    Connection Connection { get; }

    IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken);

    IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken? claimsToken, DeviceClaimsToken? deviceClaimsToken, EntitlementToken? entitlementToken);

    void BeginSendUnreachableSites(List<SiteIdentifier> unreachableSites);
}
