namespace Shared.Client.Logic.Components.ClientApps;

using Shared.Client.Model.Types;

public class ClientAppLogic : IDisposable
{
    public Task ProcessAsync() => throw new NotImplementedException();

    public void ParseEntitlementToken(List<SiteEntitlements> siteEntitlements) => throw new NotImplementedException();

    public void Dispose() => throw new NotImplementedException();
}
