namespace Shared.Client.Logic.Factory;

using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// Makes the logics of one session that run while it is signed in.
/// </summary>
public class ConnectedLogicFactory
{
    private const int UpdateDeviceClaimsFrequencySeconds = 300;

    private readonly ControllerApi _controllerApi;
    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;

    public ConnectedLogicFactory(ControllerApi controllerApi, ITokenProvider tokenProvider, ICertificateProvider certificateProvider)
    {
        _controllerApi = controllerApi;
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
    }

    public Task<SiteStatusProvider> CreateSiteStatusProviderAsync(LoginData loginData) => Task.FromResult(new SiteStatusProvider());

    public IDeviceNetworkLogic CreateDeviceNetworkLogic(SiteStatusProvider siteStatusProvider) => new NullDeviceNetworkLogic();

    public VpnDriverLogic CreateVpnDriverLogic(SiteStatusProvider siteStatusProvider) => new();

    public UserActionLifeCycleLogic CreateUserActionLifeCycleLogic(LoginData loginData) => new();

    public SitesLogic CreateSitesLogic(ITokenProvider tokenProvider, UserActionLifeCycleLogic userActionLifeCycleLogic, SiteStatusProvider siteStatusProvider) => new();

    public ClientAppLogic CreateClientAppLogic(ITokenProvider tokenProvider, SitesLogic sitesLogic, UserActionLifeCycleLogic userActionLifeCycleLogic) => new();

    public ControllerLogic CreateControllerLogic(LoginData loginData, UserActionLifeCycleLogic userActionLifeCycleLogic, SiteStatusProvider siteStatusProvider)
        => new(loginData.ControllerUrl, loginData.IdentityProvider, _controllerApi, userActionLifeCycleLogic, _tokenProvider, _certificateProvider, siteStatusProvider, UpdateDeviceClaimsFrequencySeconds);
}
