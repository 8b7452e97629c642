namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

public class LoginSamlContractLogic : IncomingContractLogic<LoginSamlContract>
{
    public LoginSamlContractLogic(LoginSamlContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Starts the sign-in through the browser (the link reaches the UI that asked, as samlLink) and
    /// returns the prompt's id. Fails when no sign-in is pending.
    /// </summary>
    public override Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        var loginAction = context.StatusProvider.GetPendingConsumerActions().FindFirstLoginAction()
                          ?? throw new ErrorMessageException(DisplayMessages.LoginFailed);
        loginAction.Submit(new LoginRequest(null, null, false, false, null) { SwitchUser = Contract.SwitchUser, Instance = Contract.LiveAppInstance });
        context.StatusProvider.SendCurrentState();
        return Task.FromResult<object?>(loginAction.Id);
    }
}
