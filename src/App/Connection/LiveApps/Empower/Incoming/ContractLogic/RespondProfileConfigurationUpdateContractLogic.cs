namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Types;

public class RespondProfileConfigurationUpdateContractLogic : IncomingContractLogic<RespondGenericContract>
{
    public RespondProfileConfigurationUpdateContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    /// <summary>
    /// The user agrees to the profile configuration the controller pushed: it is applied.
    /// </summary>
    public override Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context) => UserActionResponse.AnswerAsync(context, Contract.Id, UserActionAnswerKind.Confirm);
}
