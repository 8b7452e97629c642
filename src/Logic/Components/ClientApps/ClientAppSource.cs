namespace Shared.Client.Logic.Components.ClientApps;

using Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// The apps a gateway announced; each app update replaces them as a whole.
/// </summary>
public class ClientAppSource
{
    public List<ClientApp> ClientApps { get; set; } = new();
}
