namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

public class ActivateActionContractLogic : IncomingContractLogic<UserActionContract>
{
    public ActivateActionContractLogic(UserActionContract contract) : base(contract)
    {
    }

    /// <summary>
    /// The UI shows the prompt (of its alternatives only this one); returns whether it is pending.
    /// </summary>
    public override async Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context) =>
        context.StatusProvider.ActionCenter is ActionCenter actionCenter && await actionCenter.SetActiveAsync(Contract.Id, true).ConfigureAwait(false);
}
