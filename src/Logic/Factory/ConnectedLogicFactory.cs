namespace Shared.Client.Logic.Factory;

using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// Makes the logics of one session that run while it is signed in.
/// </summary>
public class ConnectedLogicFactory
{
    /// <summary>
    /// Passed to ControllerLogic as its device claims update interval: 300 seconds, which is five
    /// minutes.
    /// </summary>
    private const int UpdateDeviceClaimsFrequencySeconds = 300;

    private readonly ControllerApi _controllerApi;
    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    private readonly IDeviceClaimsTokenConsumer _deviceClaimsTokenConsumer;
    private readonly LogPackageHandler _logPackageHandler;
    private readonly ActionCenter _actionCenter;
    private readonly ISystemInformationProvider? _systemInformationProvider;
    private readonly string? _keyFolder;

    /// <param name="keyFolder">Where the security key of FIDO2 answers is kept.</param>
    public ConnectedLogicFactory(ControllerApi controllerApi, ITokenProvider tokenProvider, ICertificateProvider certificateProvider, IDeviceClaimsTokenConsumer deviceClaimsTokenConsumer, LogPackageHandler logPackageHandler, ActionCenter? actionCenter = null, ISystemInformationProvider? systemInformationProvider = null, string? keyFolder = null)
    {
        _keyFolder = keyFolder;
        _systemInformationProvider = systemInformationProvider;
        // Without a given action center the factory makes one and passes it to every user action
        // and client app logic it creates.
        _actionCenter = actionCenter ?? new ActionCenter();
        _deviceClaimsTokenConsumer = deviceClaimsTokenConsumer;
        _logPackageHandler = logPackageHandler;
        _controllerApi = controllerApi;
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
    }

    public Task<SiteStatusProvider> CreateSiteStatusProviderAsync(LoginData loginData) => Task.FromResult(new SiteStatusProvider(_tokenProvider, _certificateProvider));

    /// <summary>
    /// Without system information, a NullDeviceNetworkLogic is returned instead of one that reads
    /// the device network.
    /// </summary>
    public IDeviceNetworkLogic CreateDeviceNetworkLogic(SiteStatusProvider siteStatusProvider) => _systemInformationProvider == null
        ? new NullDeviceNetworkLogic()
        : new DeviceNetworkLogic(_tokenProvider, siteStatusProvider, _systemInformationProvider);

    public VpnDriverLogic CreateVpnDriverLogic(SiteStatusProvider siteStatusProvider) => new(siteStatusProvider);

    public UserActionLifeCycleLogic CreateUserActionLifeCycleLogic(LoginData loginData) => new(_actionCenter, _controllerApi, _tokenProvider, loginData, _keyFolder);

    /// <summary>
    /// Gateways get the provider's Communication, the same object VpnDriverLogic sends and delivers
    /// control channel messages through when both are given the same provider.
    /// </summary>
    public SitesLogic CreateSitesLogic(ITokenProvider tokenProvider, UserActionLifeCycleLogic userActionLifeCycleLogic, SiteStatusProvider siteStatusProvider) =>
        new(tokenProvider, siteStatusProvider, new GatewayLogicFactory(siteStatusProvider.Communication, tokenProvider, _deviceClaimsTokenConsumer, siteStatusProvider,
            userActionLifeCycleLogic, _logPackageHandler));

    public ClientAppLogic CreateClientAppLogic(ITokenProvider tokenProvider, SitesLogic sitesLogic, UserActionLifeCycleLogic userActionLifeCycleLogic) => new(tokenProvider, sitesLogic, _actionCenter);

    /// <summary>
    /// Controller URL and identity provider come from the login data; device claims are updated
    /// every UpdateDeviceClaimsFrequencySeconds.
    /// </summary>
    public ControllerLogic CreateControllerLogic(LoginData loginData, UserActionLifeCycleLogic userActionLifeCycleLogic, SiteStatusProvider siteStatusProvider)
        => new(loginData.ControllerUrl, loginData.IdentityProvider, _controllerApi, userActionLifeCycleLogic, _tokenProvider, _certificateProvider, siteStatusProvider, UpdateDeviceClaimsFrequencySeconds);
}
