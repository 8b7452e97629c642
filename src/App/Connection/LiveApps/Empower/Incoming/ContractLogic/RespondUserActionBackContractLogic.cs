namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

public class RespondUserActionBackContractLogic : IncomingContractLogic<RespondGenericContract>
{
    public RespondUserActionBackContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Back from the prompt: to the prompt it was opened from, or out of it; returns whether it moved.
    /// </summary>
    public override async Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context) =>
        Contract.Id != null && context.StatusProvider.ActionCenter is ActionCenter actionCenter && await actionCenter.BackAsync(Contract.Id).ConfigureAwait(false);
}
