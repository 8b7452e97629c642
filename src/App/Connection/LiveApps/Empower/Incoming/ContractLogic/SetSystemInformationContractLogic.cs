namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetSystemInformationContractLogic : IncomingContractLogic<SetSystemInformationContract>
{
    public SetSystemInformationContractLogic(SetSystemInformationContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Hands the web UI's system information on; the contract carries no version. Returns null.
    /// </summary>
    public override Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        context.StatusProvider.SetSystemInformation(Contract.Locale, Contract.Os, null, Contract.DeviceId, Contract.Browser, Contract.Host);
        return Task.FromResult<object?>(null);
    }
}
