namespace Shared.Client.Logic.Components.ClientApps;

using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ControlChannel.Contracts;

public static class ClientAppParser
{
    public static List<ClientApp> ParseSiteApps(string siteName, AppsContract appsContract) => throw new NotImplementedException();
}
