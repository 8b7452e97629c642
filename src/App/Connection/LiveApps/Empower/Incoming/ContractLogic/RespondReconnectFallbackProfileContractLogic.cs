namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class RespondReconnectFallbackProfileContractLogic : IncomingContractLogic<RespondGenericContract>
{
    public RespondReconnectFallbackProfileContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    /// <summary>
    /// In a session on a fallback profile, goes back to the first profile of the group; returns
    /// whether the session was on a fallback profile.
    /// </summary>
    public override Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        var statusProvider = context.StatusProvider;
        if (statusProvider.IsSessionFallback() != true)
        {
            return Task.FromResult<object?>(false);
        }

        statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
        statusProvider.SetupLogic.RefreshSelectedProfile();
        return Task.FromResult<object?>(true);
    }
}
