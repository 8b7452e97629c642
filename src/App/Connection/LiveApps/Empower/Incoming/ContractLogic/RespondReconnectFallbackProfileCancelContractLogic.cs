namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class RespondReconnectFallbackProfileCancelContractLogic : IncomingContractLogic<RespondGenericContract>
{
    public RespondReconnectFallbackProfileCancelContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    /// <summary>
    /// The user stays on the fallback profile; returns whether the session is on one.
    /// </summary>
    public override Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        var fallback = context.StatusProvider.IsSessionFallback() == true;
        if (fallback)
        {
            context.StatusProvider.ManuallyTriggeredFallback();
        }

        return Task.FromResult<object?>(fallback);
    }
}
