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

public class ConnectedLogicFactory
{
    public Task<SiteStatusProvider> CreateSiteStatusProviderAsync(LoginData loginData) => throw new NotImplementedException();

    public IDeviceNetworkLogic CreateDeviceNetworkLogic(SiteStatusProvider siteStatusProvider) => throw new NotImplementedException();

    public VpnDriverLogic CreateVpnDriverLogic(SiteStatusProvider siteStatusProvider) => throw new NotImplementedException();

    public UserActionLifeCycleLogic CreateUserActionLifeCycleLogic(LoginData loginData) => throw new NotImplementedException();

    public SitesLogic CreateSitesLogic(ITokenProvider tokenProvider, UserActionLifeCycleLogic userActionLifeCycleLogic, SiteStatusProvider siteStatusProvider) => throw new NotImplementedException();

    public ClientAppLogic CreateClientAppLogic(ITokenProvider tokenProvider, SitesLogic sitesLogic, UserActionLifeCycleLogic userActionLifeCycleLogic) => throw new NotImplementedException();

    public ControllerLogic CreateControllerLogic(LoginData loginData, UserActionLifeCycleLogic userActionLifeCycleLogic, SiteStatusProvider siteStatusProvider) => throw new NotImplementedException();
}
