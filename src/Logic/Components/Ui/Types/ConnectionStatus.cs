/*
 * The states a connection goes through, from idle through connected to disconnecting.
 */
namespace Shared.Client.Logic.Components.Ui.Types;

public enum ConnectionStatus
{
    Idle,
    Connecting,
    Connected,
    PartiallyConnected,
    Suspended,
    Disconnecting,
}
