namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Login;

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
    public override Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context) =>
        UserActionResponse.SubmitLoginAsync(context, new LoginRequest(Contract.Username, Contract.Password, Contract.RememberMe, Contract.UseStoredCredentials, _cryptoKey));
}
