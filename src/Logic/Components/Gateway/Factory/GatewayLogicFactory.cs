/*
 * Builds a GatewayLogic for one gateway of one site, looked up in the current authorization
 * tokens, and wires it with a new control channel factory and two backoff timers. It also reports
 * how many gateways a site has. Both methods find the site by matching a token's SiteInfo.Name
 * against siteId.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway.Factory;

public class GatewayLogicFactory(
    ITextMessageCommunicationFactory vpnCommunicationFactory,
    ITokenProvider tokenProvider,
    IDeviceClaimsTokenConsumer deviceTokenConsumer,
    ISiteStatusProvider siteStatusProvider,
    IRemedyConsumer remedyConsumer,
    LogPackageHandler logPackageHandler) : IGatewayLogicFactory
{
    private readonly ITextMessageCommunicationFactory _communicationFactory = vpnCommunicationFactory;
    private readonly ITokenProvider _tokenProvider = tokenProvider;
    private readonly IDeviceClaimsTokenConsumer _deviceClaimsTokenConsumer = deviceTokenConsumer;
    private readonly ISiteStatusProvider _siteStatusProvider = siteStatusProvider;
    private readonly IRemedyConsumer _remedyConsumer = remedyConsumer;
    private readonly LogPackageHandler _logPackageHandler = logPackageHandler;

    public IGatewayLogic? CreateGatewayLogic(string siteId, string gatewayName, string debugName, ClientAppSource clientAppSource)
    {
        var token = _tokenProvider.AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId);
        var gatewayInfo = token?.SiteInfo.Gateways?.Find(gateway => gateway.Name == gatewayName);
        // Returns null when there is no authorization data, no token for the site, or no gateway
        // with that name; the first matching token and gateway are used.
        if (gatewayInfo == null)
        {
            return null;
        }

        // The site's API version comes from the matched token and is passed to the control channel
        // factory along with the identifiers.
        var controlChannelFactory = new ControlChannelFactory(token?.SiteInfo.ApiVersion, siteId, gatewayName, debugName, _communicationFactory, _remedyConsumer, _siteStatusProvider, _tokenProvider, clientAppSource, _logPackageHandler);
        // Each created logic gets its own fresh timers, both starting in the Due state, so
        // instances never share backoff state.
        var sleepTimer = new RetryTimerIncreasing(1.0, 30.0, RetryTimer.TimerState.Due);
        var unreachableSiteTimer = new RetryTimerIncreasing(3.0, 10.0, RetryTimer.TimerState.Due);

        Log.Info(debugName.CreateCallerLog("Connected to '" + gatewayName + "'"));
        return new GatewayLogic(siteId, gatewayName, debugName, controlChannelFactory, _tokenProvider, _deviceClaimsTokenConsumer, sleepTimer, unreachableSiteTimer);
    }

    public int GetNumberOfGateways(string siteId)
    {
        // Yields 0 when the authorization data, the site's token or its gateway list is missing.
        return _tokenProvider.AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId)?.SiteInfo.Gateways?.Count ?? 0;
    }
}
