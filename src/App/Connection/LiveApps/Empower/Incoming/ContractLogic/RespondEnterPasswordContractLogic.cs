namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class RespondEnterPasswordContractLogic : IncomingContractLogic<RespondCredentialsContract>
{
    public RespondEnterPasswordContractLogic(RespondCredentialsContract contract) : base(contract)
    {
    }

    public override Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context) => throw new NotImplementedException();
}
