namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class GetEntitlementsContractLogic : IncomingContractLogic<EmptyContract>
{
    public GetEntitlementsContractLogic(EmptyContract contract) : base(contract)
    {
    }

    /// <summary>
    /// The entitlements of the signed-in user by site name (empty while signed out).
    /// </summary>
    public override Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context) =>
        Task.FromResult<object?>(context.StatusProvider.SessionDetailsHandler.GetEntitlementsContracts());
}
