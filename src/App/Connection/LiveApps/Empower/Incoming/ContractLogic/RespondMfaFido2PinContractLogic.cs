/*
 * Answers the prompt whose id the UI sent with a Fido2Pin answer carrying the contract's Pin,
 * through UserActionResponse.AnswerAsync, whose result reaches the UI.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Types;

public class RespondMfaFido2PinContractLogic : IncomingContractLogic<RespondMfaContract>
{
    public RespondMfaFido2PinContractLogic(RespondMfaContract contract) : base(contract)
    {
    }

    public override Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context) => UserActionResponse.AnswerAsync(context, Contract.Id, UserActionAnswerKind.Fido2Pin, Contract.Pin);
}
