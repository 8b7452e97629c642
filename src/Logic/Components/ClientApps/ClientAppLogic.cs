namespace Shared.Client.Logic.Components.ClientApps;

using Shared.Client.Model.Types;

/// <summary>
/// The client apps of a signed-in session. Until apps are launched (apps issue) there are none to
/// run: a tick, the entitlements and disposing do nothing.
/// </summary>
public class ClientAppLogic : IDisposable
{
    public Task ProcessAsync() => Task.CompletedTask;

    public void ParseEntitlementToken(List<SiteEntitlements> siteEntitlements)
    {
    }

    public void Dispose()
    {
    }
}
