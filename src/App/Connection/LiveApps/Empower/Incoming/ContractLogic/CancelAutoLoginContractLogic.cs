namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class CancelAutoLoginContractLogic : IncomingContractLogic<EmptyContract>
{
    public CancelAutoLoginContractLogic(EmptyContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Turns auto login off: a sign-in the session started by itself is abandoned and the prompt
    /// waits for the user. Returns the auto login setting now in force (false).
    /// </summary>
    public override Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        context.StatusProvider.ShouldAutoLogin = false;
        return Task.FromResult<object?>(context.StatusProvider.ShouldAutoLogin);
    }
}
