namespace Shared.Client.Logic.Components.Ui.Extensions;

using Shared.Client.Logic.Components.Ui.Types;

public static class ConnectionStatusExtensions
{
    /// <summary>
    /// Not signed in, suspended or signing out.
    /// </summary>
    public static bool IsDisconnected(this ConnectionStatus connectionStatus)
        => connectionStatus is ConnectionStatus.Idle or ConnectionStatus.Suspended or ConnectionStatus.Disconnecting;
}
