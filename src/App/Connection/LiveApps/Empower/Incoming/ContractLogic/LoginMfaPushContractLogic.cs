/*
 * Answers the first pending "LoginMfa" prompt with a Push answer and no value through
 * UserActionResponse.AnswerFirstAsync, whose result is returned to the UI.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Types;

public class LoginMfaPushContractLogic : IncomingContractLogic<EmptyContract>
{
    public LoginMfaPushContractLogic(EmptyContract contract) : base(contract)
    {
    }

    public override Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context) => UserActionResponse.AnswerFirstAsync(context, "LoginMfa", UserActionAnswerKind.Push);
}
