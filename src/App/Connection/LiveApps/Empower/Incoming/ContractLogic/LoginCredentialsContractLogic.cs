namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class LoginCredentialsContractLogic : IncomingContractLogic<LoginCredentialsContract>
{
    public LoginCredentialsContractLogic(LoginCredentialsContract contract, string cryptoKey) : base(contract)
    {
    }

    public override Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context) => throw new NotImplementedException();
}
