namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.Logic.Components.DeviceNetwork;

public class EmpowerIncomingContractLogic
{
    public Task<object?> ContractResponseAsync<TContract>(IncomingContractLogic<TContract> contractLogic) => throw new NotImplementedException();

    public void Logout() => throw new NotImplementedException();

    public Task SuspendAsync() => throw new NotImplementedException();

    public void Resume() => throw new NotImplementedException();

    public void Shutdown() => throw new NotImplementedException();
}
