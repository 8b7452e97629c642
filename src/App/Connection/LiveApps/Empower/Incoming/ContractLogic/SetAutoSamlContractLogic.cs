namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetAutoSamlContractLogic : IncomingContractLogic<SetAutoSamlContract>
{
    public SetAutoSamlContractLogic(SetAutoSamlContract contract) : base(contract)
    {
    }
}
