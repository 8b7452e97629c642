namespace Shared.Client.Logic.Components.ClientApps;

using Shared.Client.Logic.Components.ClientApps.Types;

public class ClientAppSource
{
    public List<ClientApp> ClientApps { get; set; }
}
