namespace Shared.Client.Logic.Components.Profiles;

using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Url;
using Shared.Debug;

/// <summary>
/// Compares a collective's profile configuration with the stored profiles.
/// </summary>
public static class ProfileConfigurationExtensions
{
    /// <summary>
    /// Profiles whose URL is not a profile URL are left out.
    /// </summary>
    public static List<ProfileConfiguration> ToProfileConfigurations(this List<ProfileContract> profileContracts)
    {
        var configurations = new List<ProfileConfiguration>();
        foreach (var contract in profileContracts ?? new())
        {
            try
            {
                var url = UrlFormatter.ValidateControllerUrl(contract.Url ?? "", null, out var urlConfig);
                configurations.Add(new ProfileConfiguration
                {
                    Name = contract.Name ?? urlConfig.ProfileName,
                    ControllerUrl = new ControllerUrl(url, urlConfig.Spa),
                    IdentityProviderName = urlConfig.IdentityProviderName,
                    CaFingerprint = urlConfig.CaFingerprint,
                    Grouping = contract.Grouping,
                });
            }
            catch (UrlException e)
            {
                Log.Warn($"Skipping configured profile '{contract.Name}': {e.Message}");
            }
        }

        return configurations;
    }

    /// <summary>
    /// Configured profiles that no stored one stands for: none of the collective's own with the same
    /// address and provider, and no user-added one at the address (that one is taken over).
    /// </summary>
    public static IEnumerable<ProfileConfiguration> SelectNewProfiles(this List<ProfileConfiguration> configuredProfiles, List<Profile> storedProfiles) =>
        configuredProfiles.Where(configured => !storedProfiles.Any(stored => configured.IsSameProfileAs(stored) && (stored.ConfiguringCollective == null || configured.HasSameIdentityProviderAs(stored))));

    /// <summary>
    /// The collective's stored profiles whose configuration changed, as they are to be stored.
    /// </summary>
    public static IEnumerable<Profile> SelectProfilesToBeUpdated(this List<ProfileConfiguration> configuredProfiles, List<Profile> storedProfiles, string caFingerprint) =>
        from stored in storedProfiles
        where stored.ConfiguringCollective == caFingerprint
        from configured in configuredProfiles
        where configured.IsSameProfileAs(stored) && configured.HasSameIdentityProviderAs(stored)
              && (stored.Name != (configured.Name ?? stored.Name) || stored.Grouping != configured.Grouping || stored.CaFingerprint != configured.CaFingerprint)
        select new Profile(configured, stored.IdentityProvider, caFingerprint);

    /// <summary>
    /// Profiles the user added for this collective (same CA or controller host).
    /// </summary>
    public static IEnumerable<Profile> SelectProfilesAddedByUser(this List<Profile> storedProfiles, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier) =>
        storedProfiles.Where(stored => stored.ConfiguringCollective == null &&
            (stored.CaFingerprint == configuringCollectiveIdentifier.CaFingerprint || string.Equals(stored.ControllerUrl?.Url?.Host, configuringCollectiveIdentifier.Host, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// The collective's stored profiles that its configuration no longer has.
    /// </summary>
    public static IEnumerable<Profile> SelectRemovedProfiles(this List<Profile> storedProfiles, List<ProfileConfiguration> configuredProfiles, string caFingerprint) =>
        storedProfiles.Where(stored => stored.ConfiguringCollective == caFingerprint && !configuredProfiles.Any(configured => configured.IsSameProfileAs(stored) && configured.HasSameIdentityProviderAs(stored)));
}
