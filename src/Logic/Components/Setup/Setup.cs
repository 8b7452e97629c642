namespace Shared.Client.Logic.Components.Setup;

using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui.Types;

public class Setup
{
    public List<Profile> Profiles { get; set; }

    public Profile? SelectedProfile { get; set; }

    public string? ErrorMessage { get; set; }

    public bool Loading { get; set; }

    public bool Created { get; set; }

    public Task PreloadAsync() => throw new NotImplementedException();

    public Task ReloadProfilesForWebAsync() => throw new NotImplementedException();

    public Task SetProfileAsync(string profileId) => throw new NotImplementedException();

    public void SetProfile(Profile profile) => throw new NotImplementedException();

    public void SynchronizeProfile(Profile profile) => throw new NotImplementedException();

    public void AcceptUserApproval() => throw new NotImplementedException();

    public Task<Profile?> FindProfileAsync(Uri controllerUrl, string? identityProviderName) => throw new NotImplementedException();

    public Task<IList<Profile>> FetchAllProfilesAsync() => throw new NotImplementedException();

    public Task StoreProfileAsync(Profile profile, string? jwt = null) => throw new NotImplementedException();

    public Task RemoveProfileAsync(Profile? profile) => throw new NotImplementedException();

    public Task<IEnumerable<(ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, List<ProfileContract> profileContracts)>> GetAndDeleteProfileConfigurationsAsync() => throw new NotImplementedException();

    public Task StoreProfileConfigurationAsync(ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, List<ProfileContract> profiles) => throw new NotImplementedException();

    public Task DeleteProfileConfigurationsAsync() => throw new NotImplementedException();

    public Task RemoveConfiguringCollectiveForCaFingerprintAsync(string caFingerprint) => throw new NotImplementedException();

    public Task MigrateProfilesCaFingerprintsAsync(string previousCaFingerprint, string nextCaFingerprint) => throw new NotImplementedException();

    public IEnumerable<SessionLogic> GetSessionsForCurrentProfile() => throw new NotImplementedException();

    public void ResetAllUnavailableAtForCurrentProfileGroup() => throw new NotImplementedException();

    public Task ClearRememberMeAsync() => throw new NotImplementedException();
}
