namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class RemoveProfileContractLogic : IncomingContractLogic<SetProfileContract>
{
    public RemoveProfileContractLogic(SetProfileContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Removes the profile with the id (a selected one gives way to the first left). Returns
    /// whether such a profile was found.
    /// </summary>
    public override async Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        var profiles = await context.StatusProvider.SetupLogic.ListProfilesAsync().ConfigureAwait(false);
        var profile = profiles.FirstOrDefault(candidate => candidate.ExtractedId == Contract.Profile);
        if (profile != null)
        {
            context.StatusProvider.SetupLogic.RemoveProfileAsync(profile);
        }

        return profile != null;
    }
}
