namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class LoginSamlContractLogic : IncomingContractLogic<LoginSamlContract>
{
    public LoginSamlContractLogic(LoginSamlContract contract) : base(contract)
    {
    }
}
