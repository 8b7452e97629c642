namespace Shared.Client.App.Connection.LiveApps.Empower.View;

using Shared.Client.Logic.Components.Ui;

public class EmpowerRpcServiceHandshake
{
    public EmpowerRpcServiceHandshake(StatusProvider statusProvider)
    {
    }

    public StatusProvider StatusProvider { get; set; }
}
