/*
 * Answers the first pending "LoginMfa" prompt, chosen by kind rather than by id, with a Code
 * answer carrying the contract's Pin, and returns whatever UserActionResponse.AnswerFirstAsync
 * yields.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Types;

public class LoginMfaCodeContractLogic : IncomingContractLogic<LoginMfaCodeContract>
{
    public LoginMfaCodeContractLogic(LoginMfaCodeContract contract) : base(contract)
    {
    }

    public override Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context) => UserActionResponse.AnswerFirstAsync(context, "LoginMfa", UserActionAnswerKind.Code, Contract.Pin);
}
