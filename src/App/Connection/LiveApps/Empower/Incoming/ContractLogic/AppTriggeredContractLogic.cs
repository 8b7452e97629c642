namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Exceptions;

public class AppTriggeredContractLogic : IncomingContractLogic<AppTriggeredContract>
{
    public AppTriggeredContractLogic(AppTriggeredContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Asks for the app to be launched for this UI: it opens as a webLink or remoteSession
    /// notification once its site is connected. Fails for an id that is no app of the session.
    /// </summary>
    public override Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        if (!context.StatusProvider.AppShortcutStore.Trigger(Contract.Id, Contract.LiveAppInstance))
        {
            throw new ErrorMessageException($"The app '{Contract.Id}' is not available.");
        }

        return Task.FromResult<object?>(true);
    }
}
