namespace Shared.Client.App.Connection.LiveApps.Empower.View;

using Shared.Client.Logic.Components.Ui;

/// <summary>
/// The base of the service one UI connection talks to: it holds the status hub the calls reach.
/// </summary>
public class EmpowerRpcServiceHandshake
{
    public EmpowerRpcServiceHandshake(StatusProvider statusProvider)
    {
        StatusProvider = statusProvider;
    }

    public StatusProvider StatusProvider { get; }
}
