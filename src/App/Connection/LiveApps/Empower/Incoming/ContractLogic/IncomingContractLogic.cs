namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public abstract class IncomingContractLogic<TContract>
{
    public IncomingContractLogic(TContract contract)
    {
    }
}
