namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class LoginCertificatePinContractLogic : IncomingContractLogic<LoginCertificateContract>
{
    public LoginCertificatePinContractLogic(LoginCertificateContract contract) : base(contract)
    {
    }

    public override Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context) => throw new NotImplementedException();
}
