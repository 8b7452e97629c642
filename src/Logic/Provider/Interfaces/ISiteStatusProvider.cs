/*
 * An event that carries a site id string, and a read-only suspended flag.
 */
namespace Shared.Client.Logic.Provider.Interfaces;

public interface ISiteStatusProvider
{
    event Action<string>? OnVpndDisconnected;

    bool Suspended { get; }
}
