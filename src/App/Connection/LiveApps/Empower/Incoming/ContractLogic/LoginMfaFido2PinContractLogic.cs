/*
 * Answers the first pending "LoginMfa" prompt with a Fido2Pin answer carrying the contract's Pin,
 * unlike LoginMfaFido2ContractLogic, which sends Fido2 with no value.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Types;

public class LoginMfaFido2PinContractLogic : IncomingContractLogic<LoginMfaCodeContract>
{
    public LoginMfaFido2PinContractLogic(LoginMfaCodeContract contract) : base(contract)
    {
    }

    public override Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context) => UserActionResponse.AnswerFirstAsync(context, "LoginMfa", UserActionAnswerKind.Fido2Pin, Contract.Pin);
}
