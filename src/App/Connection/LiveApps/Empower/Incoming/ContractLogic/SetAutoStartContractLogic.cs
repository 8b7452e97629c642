/*
 * Applies the incoming auto start value through the status provider, then reports the value read
 * back from app settings.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetAutoStartContractLogic : IncomingContractLogic<SetAutoStartContract>
{
    public SetAutoStartContractLogic(SetAutoStartContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Returns the auto start setting now in force.
    /// </summary>
    public override Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        // The set must run before the read on the next line, or the result would not reflect this
        // call.
        context.StatusProvider.SetAutoStart(Contract.AutoStart);
        return Task.FromResult<object?>(context.StatusProvider.AppSettings.AutoStart);
    }
}
