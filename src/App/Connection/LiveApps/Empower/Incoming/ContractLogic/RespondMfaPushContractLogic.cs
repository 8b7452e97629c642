/*
 * Answers the prompt whose id the UI sent with a Push answer and no value, through
 * UserActionResponse.AnswerAsync, whose result reaches the UI.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Types;

public class RespondMfaPushContractLogic : IncomingContractLogic<UserActionContract>
{
    public RespondMfaPushContractLogic(UserActionContract contract) : base(contract)
    {
    }

    public override Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context) => UserActionResponse.AnswerAsync(context, Contract.Id, UserActionAnswerKind.Push);
}
