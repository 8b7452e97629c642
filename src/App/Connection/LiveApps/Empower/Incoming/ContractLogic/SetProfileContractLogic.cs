namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetProfileContractLogic : IncomingContractLogic<SetProfileContract>
{
    public SetProfileContractLogic(SetProfileContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Selects the profile with the id; the session switches to it and the state shows it.
    /// </summary>
    public override Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        context.StatusProvider.SwitchProfile(Contract.Profile);
        return Task.FromResult<object?>(null);
    }
}
