namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class AppCancelledContractLogic : IncomingContractLogic<AppCancelledContract>
{
    public AppCancelledContractLogic(AppCancelledContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Withdraws the app's launch (every launch without an id); false when none was waiting.
    /// </summary>
    public override Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context) =>
        Task.FromResult<object?>(context.StatusProvider.AppShortcutStore.Cancel(Contract.Id));
}
