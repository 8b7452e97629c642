namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Extensions;

public class CancelLoginContractLogic : IncomingContractLogic<EmptyContract>
{
    public CancelLoginContractLogic(EmptyContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Abandons the running sign-in, so the prompt shows again; returns whether a sign-in prompt was
    /// pending.
    /// </summary>
    public override Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        var loginAction = context.StatusProvider.GetPendingConsumerActions().FindFirstLoginAction();
        loginAction?.Cancel();
        return Task.FromResult<object?>(loginAction != null);
    }
}
