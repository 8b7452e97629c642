/*
 * Applies the incoming SAML auto sign-in value through the status provider, then reports the value
 * read back from app settings.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetAutoSamlContractLogic : IncomingContractLogic<SetAutoSamlContract>
{
    public SetAutoSamlContractLogic(SetAutoSamlContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Returns the SAML auto sign-in setting now in force.
    /// </summary>
    public override Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        context.StatusProvider.SetAutoSaml(Contract.AutoSaml);
        // The value is read back, not echoed from the request, so the UI sees the setting as it
        // stands after the call.
        return Task.FromResult<object?>(context.StatusProvider.AppSettings.AutoSaml);
    }
}
