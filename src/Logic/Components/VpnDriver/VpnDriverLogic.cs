namespace Shared.Client.Logic.Components.VpnDriver;

using Shared.Base.Types;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;

/// <summary>
/// The VPN driver of a signed-in session. Until the driver is deployed (sites issue) it has nothing
/// to run: a tick, the log info and disposing do nothing.
/// </summary>
public class VpnDriverLogic
{
    public LogicStatus Status { get; set; }

    public event NetworkIdleStatusDelegate? OnNetworkIdleStatus;

    public Task ProcessAsync(Time currentTime) => Task.CompletedTask;

    public Task LogExtraInfoAsync() => Task.CompletedTask;

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
