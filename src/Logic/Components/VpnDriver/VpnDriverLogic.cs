namespace Shared.Client.Logic.Components.VpnDriver;

using Shared.Base.Types;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;

public class VpnDriverLogic
{
    public LogicStatus Status { get; set; }

    public event NetworkIdleStatusDelegate? OnNetworkIdleStatus;

    public Task ProcessAsync(Time currentTime) => throw new NotImplementedException();

    public Task LogExtraInfoAsync() => throw new NotImplementedException();

    public ValueTask DisposeAsync() => throw new NotImplementedException();
}
