namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class VerifyUserApprovalContractLogic : IncomingContractLogic<VerifyUserApprovalContract>
{
    public VerifyUserApprovalContractLogic(VerifyUserApprovalContract contract) : base(contract)
    {
    }

    /// <summary>
    /// The user approved the profile link that asked to sign in on its own: signing in may now
    /// start by itself. Returns whether an approval was pending.
    /// </summary>
    public override async Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        var statusProvider = context.StatusProvider;
        var pending = statusProvider.AppSettings.Setup.UserApprovalPending;
        await statusProvider.SetupLogic.AcceptUserApprovalAsync().ConfigureAwait(false);
        if (pending)
        {
            statusProvider.ShouldAutoLogin = true;
        }

        statusProvider.SendCurrentState();
        return pending;
    }
}
