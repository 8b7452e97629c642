namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetLocaleContractLogic : IncomingContractLogic<SetLocaleContract>
{
    public SetLocaleContractLogic(SetLocaleContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Returns whether the locale was applied: a null locale is ignored.
    /// </summary>
    public override Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        context.StatusProvider.SetLocale(Contract.Locale);
        return Task.FromResult<object?>(Contract.Locale != null);
    }
}
