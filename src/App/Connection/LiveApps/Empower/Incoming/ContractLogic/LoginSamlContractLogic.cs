namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Login;

public class LoginSamlContractLogic : IncomingContractLogic<LoginSamlContract>
{
    public LoginSamlContractLogic(LoginSamlContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Starts the sign-in through the browser (the link reaches the UI that asked, as samlLink) and
    /// returns the prompt's id. Fails when no sign-in is pending.
    /// </summary>
    public override Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context) =>
        UserActionResponse.SubmitLoginAsync(context, new LoginRequest(null, null, false, false, null) { SwitchUser = Contract.SwitchUser, Instance = Contract.LiveAppInstance });
}
