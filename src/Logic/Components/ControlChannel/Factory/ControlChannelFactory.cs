/*
 * Serves one site and gateway. The receiver is built once in the constructor and shared by every
 * client the factory creates, while the status provider is replaced on each
 * CreateControlChannelClient. Creating a client calls CleanUp first, so only the newest status
 * provider is kept, and the client itself is not stored, so the caller owns its disposal.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Factory;

using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// Makes the control channel client of one gateway: JSON-RPC over its site's text messages, with a
/// receiver for the gateway's calls and a watch that makes the gateway logic log in again when the
/// site drops.
/// </summary>
public class ControlChannelFactory : IControlChannelFactory
{
    private readonly int? _apiVersion;
    private readonly string _siteId;
    private readonly string _debugName;
    private readonly ITextMessageCommunicationFactory _communicationFactory;
    private readonly ISiteStatusProvider _siteStatusProvider;
    /// <summary>
    /// Shared by every client this factory makes, each time wrapped in a new
    /// ControlChannelClientRpcService.
    /// </summary>
    private readonly ControlChannelReceiver _receiver;
    /// <summary>
    /// Null before the first client is created and after CleanUp.
    /// </summary>
    private ControlChannelStatusProvider? _statusProvider;

    public ControlChannelFactory(int? apiVersion, string siteId, string gatewayName, string debugName, ITextMessageCommunicationFactory communicationFactory, IRemedyConsumer remedyConsumer, ISiteStatusProvider siteStatusProvider, ITokenProvider tokenProvider, ClientAppSource clientAppSource, LogPackageHandler logPackageHandler)
    {
        _apiVersion = apiVersion;
        _siteId = siteId;
        _debugName = debugName;
        _communicationFactory = communicationFactory;
        _siteStatusProvider = siteStatusProvider;
        _receiver = new ControlChannelReceiver(siteId, debugName, remedyConsumer, tokenProvider, clientAppSource, logPackageHandler);
    }

    public IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic)
    {
        // The previous watch is disposed before a new one replaces it.
        CleanUp();
        _statusProvider = new ControlChannelStatusProvider(_siteId, _debugName, gatewayLogic, _siteStatusProvider);
        // Each client gets a new text-message link to the site; the API version and debug name
        // pass through unchanged.
        return new ControlChannelClient(_communicationFactory.Create(_siteId), new ControlChannelClientRpcService(_receiver), _apiVersion, _debugName);
    }

    public void CleanUp()
    {
        _statusProvider?.Dispose();
        _statusProvider = null;
    }
}
