namespace Shared.Client.Logic.Components.Profiles;

using Shared.Client.Logic.Components.Controller.Contracts;

public static class ProfileConfigurationExtensions
{
    public static List<ProfileConfiguration> ToProfileConfigurations(this List<ProfileContract> profileContracts) => throw new NotImplementedException();

    public static IEnumerable<ProfileConfiguration> SelectNewProfiles(this List<ProfileConfiguration> configuredProfiles, List<Profile> storedProfiles) => throw new NotImplementedException();

    public static IEnumerable<Profile> SelectProfilesToBeUpdated(this List<ProfileConfiguration> configuredProfiles, List<Profile> storedProfiles, string caFingerprint) => throw new NotImplementedException();

    public static IEnumerable<Profile> SelectProfilesAddedByUser(this List<Profile> storedProfiles, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier) => throw new NotImplementedException();

    public static IEnumerable<Profile> SelectRemovedProfiles(this List<Profile> storedProfiles, List<ProfileConfiguration> configuredProfiles, string caFingerprint) => throw new NotImplementedException();
}
