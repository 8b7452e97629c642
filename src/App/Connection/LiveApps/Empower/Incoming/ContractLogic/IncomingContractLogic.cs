namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// One incoming UI call: it holds the call's contract and computes what the call returns to the UI
/// when <see cref="EmpowerIncomingContractLogic"/> runs it.
/// </summary>
public abstract class IncomingContractLogic<TContract>
{
    protected IncomingContractLogic(TContract contract)
    {
        Contract = contract;
    }

    protected TContract Contract { get; }

    public abstract Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context);
}
