/*
 * Handles the UI call that aborts profile selection: it tells the shared StatusProvider to abort
 * and returns null as the call's result.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class AbortProfileSelectionContractLogic : IncomingContractLogic<EmptyContract>
{
    public AbortProfileSelectionContractLogic(EmptyContract contract) : base(contract)
    {
    }

    public override Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        context.StatusProvider.AbortProfileSelection();
        return Task.FromResult<object?>(null);
    }
}
