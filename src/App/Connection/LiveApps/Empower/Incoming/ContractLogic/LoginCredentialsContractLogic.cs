namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

public class LoginCredentialsContractLogic : IncomingContractLogic<LoginCredentialsContract>
{
    private readonly string _cryptoKey;

    public LoginCredentialsContractLogic(LoginCredentialsContract contract, string cryptoKey) : base(contract)
    {
        _cryptoKey = cryptoKey;
    }

    /// <summary>
    /// Hands the credentials to the pending sign-in prompt and returns its id; the outcome reaches
    /// the UI in the state (the prompt's error, or the prompt gone and the session connecting).
    /// Fails when no sign-in is pending.
    /// </summary>
    public override Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        var loginAction = context.StatusProvider.GetPendingConsumerActions().FindFirstLoginAction()
                          ?? throw new ErrorMessageException(DisplayMessages.LoginFailed);
        loginAction.Submit(new LoginRequest(Contract.Username, Contract.Password, Contract.RememberMe, Contract.UseStoredCredentials, _cryptoKey));
        context.StatusProvider.SendCurrentState();
        return Task.FromResult<object?>(loginAction.Id);
    }
}
