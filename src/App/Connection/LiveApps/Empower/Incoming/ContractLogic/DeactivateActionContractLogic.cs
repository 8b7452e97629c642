namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

public class DeactivateActionContractLogic : IncomingContractLogic<UserActionContract>
{
    public DeactivateActionContractLogic(UserActionContract contract) : base(contract)
    {
    }

    /// <summary>
    /// The UI no longer shows the prompt; returns whether it is pending.
    /// </summary>
    public override async Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context) =>
        context.StatusProvider.ActionCenter is ActionCenter actionCenter && await actionCenter.SetActiveAsync(Contract.Id, false).ConfigureAwait(false);
}
