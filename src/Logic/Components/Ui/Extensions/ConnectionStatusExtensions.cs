namespace Shared.Client.Logic.Components.Ui.Extensions;

using Shared.Client.Logic.Components.Ui.Types;

public static class ConnectionStatusExtensions
{
    public static bool IsDisconnected(this ConnectionStatus connectionStatus) => throw new NotImplementedException();
}
