namespace Shared.Client.Logic.Components.Setup;

using System.Text.Json;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Utility.Json;

/// <summary>
/// The profiles of the client and the selected one. Profiles and the profile configurations that
/// collectives sent for later are kept in profiles.json of the data folder; the selection is the
/// settings' Profile. <see cref="SetupLogic"/> runs every change, one at a time.
/// </summary>
public class Setup
{
    private readonly string _path;
    private readonly ISettingsManager _settingsManager;
    private readonly ISecureStorage? _secureStorage;
    private readonly Dictionary<string, DateTimeOffset> _unavailableSince = new();

    public Setup(string dataFolder, ISettingsManager settingsManager, ISecureStorage? secureStorage = null)
    {
        _secureStorage = secureStorage;
        _path = Path.Combine(dataFolder, "profiles.json");
        _settingsManager = settingsManager;
    }

    public List<Profile> Profiles { get; private set; } = new();

    public Profile? SelectedProfile { get; private set; }

    public string? ErrorMessage { get; set; }

    /// <summary>
    /// True until the stored setup has been read, and while profiles are reloaded.
    /// </summary>
    public bool Loading { get; set; } = true;

    /// <summary>
    /// A profile is selected, so sessions can start.
    /// </summary>
    public bool Created => SelectedProfile != null;

    /// <summary>
    /// A profile link asked to sign in on its own; that waits for the user's approval.
    /// </summary>
    public bool UserApprovalPending { get; set; }

    /// <summary>
    /// Set by the session collection of this setup.
    /// </summary>
    internal SessionCollection? SessionCollection { get; set; }

    public Task PreloadAsync()
    {
        Profiles = Read().Profiles.Select(ToProfile).OfType<Profile>().ToList();
        SelectedProfile = Profiles.Find(profile => profile.ExtractedId == SelectedProfile?.ExtractedId);
        return Task.CompletedTask;
    }

    public Task ReloadProfilesForWebAsync()
    {
        Loading = true;
        return PreloadAsync();
    }

    /// <summary>
    /// Selects the profile. In a profile group the members never found unavailable come first (the
    /// asked one before the others, the group's order on a refresh of the selected one), then the
    /// one found unavailable longest ago.
    /// </summary>
    public Task SetProfileAsync(string profileId)
    {
        var profile = Profiles.Find(candidate => candidate.ExtractedId == profileId);
        if (profile == null)
        {
            Log.Warn($"No profile with the id '{profileId}'.");
            return Task.CompletedTask;
        }

        if (profile.Grouping != null)
        {
            foreach (var session in GetSessionsForCurrentProfile().Where(session => session.UnavailableAt != default && session.Profile.ExtractedId != null))
            {
                _unavailableSince[session.Profile.ExtractedId!] = session.UnavailableAt;
            }

            profile = Profiles.Where(candidate => candidate.Grouping == profile.Grouping)
                .OrderBy(candidate => _unavailableSince.GetValueOrDefault(candidate.ExtractedId ?? "", DateTimeOffset.MinValue))
                .ThenBy(candidate => candidate != profile && profile.ExtractedId != SelectedProfile?.ExtractedId)
                .First();
        }

        SetProfile(profile);
        return Task.CompletedTask;
    }

    public void SetProfile(Profile profile)
    {
        Log.Info($"Selected {profile.ToLogString()}.");
        SelectedProfile = profile;
        _settingsManager.Profile = profile.ExtractedId;
    }

    /// <summary>
    /// Puts a stored profile into the loaded list (in place of the one with its id).
    /// </summary>
    public void SynchronizeProfile(Profile profile)
    {
        var profiles = Profiles.ToList();
        var index = profiles.FindIndex(loaded => loaded.ExtractedId == profile.ExtractedId);
        if (index < 0)
        {
            profiles.Add(profile);
        }
        else
        {
            profiles[index] = profile;
        }

        Profiles = profiles;
    }

    public void AcceptUserApproval() => UserApprovalPending = false;

    public Task<Profile?> FindProfileAsync(Uri controllerUrl, string? identityProviderName) =>
        Task.FromResult(Profiles.Find(profile => profile.ExtractedId == Profile.CreateId(controllerUrl, identityProviderName)));

    public Task<IList<Profile>> FetchAllProfilesAsync() => Task.FromResult<IList<Profile>>(Read().Profiles.Select(ToProfile).OfType<Profile>().ToList());

    /// <summary>
    /// Stores the profile in place of the one with its id, and the CA certificate the controller
    /// gave (<paramref name="jwt"/>, checked against the profile's fingerprint) for its host, where
    /// the certificate provider looks for it.
    /// </summary>
    public async Task StoreProfileAsync(Profile profile, string? jwt = null)
    {
        if (jwt != null && _secureStorage != null && profile.ControllerUrl?.Url?.Host is { } host)
        {
            await _secureStorage.StoreCaCertificateAsync(host, jwt).ConfigureAwait(false);
        }

        Log.Info($"Storing {profile.ToLogString()}.");
        Update(file =>
        {
            var index = file.Profiles.FindIndex(record => record.Id == profile.ExtractedId);
            var record = ToRecord(profile);
            if (index < 0)
            {
                file.Profiles.Add(record);
            }
            else
            {
                file.Profiles[index] = record;
            }
        });
    }

    /// <summary>
    /// Removes the profile; a removed selection moves to the first profile left, if any.
    /// </summary>
    public Task RemoveProfileAsync(Profile? profile)
    {
        if (profile == null)
        {
            return Task.CompletedTask;
        }

        Log.Info($"Removing {profile.ToLogString()}.");
        Update(file => file.Profiles.RemoveAll(record => record.Id == profile.ExtractedId));
        Profiles = Profiles.Where(loaded => loaded.ExtractedId != profile.ExtractedId).ToList();
        if (SelectedProfile?.ExtractedId == profile.ExtractedId)
        {
            SelectedProfile = null;
            _settingsManager.Profile = null;
            if (Profiles.FirstOrDefault() is { } first)
            {
                SetProfile(first);
            }
        }

        return Task.CompletedTask;
    }

    public Task<IEnumerable<(ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, List<ProfileContract> profileContracts)>> GetAndDeleteProfileConfigurationsAsync()
    {
        List<StoredConfiguration> configurations = new();
        Update(file =>
        {
            configurations = file.Configurations;
            file.Configurations = new();
        });
        return Task.FromResult(configurations.Select(configuration => (new ConfiguringCollectiveIdentifier(configuration.CaFingerprint, configuration.Host), configuration.Profiles)));
    }

    /// <summary>
    /// Keeps a collective's profile configuration until it is applied (one per collective).
    /// </summary>
    public Task StoreProfileConfigurationAsync(ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, List<ProfileContract> profiles)
    {
        Update(file =>
        {
            file.Configurations.RemoveAll(configuration => configuration.CaFingerprint == configuringCollectiveIdentifier.CaFingerprint);
            file.Configurations.Add(new StoredConfiguration(configuringCollectiveIdentifier.CaFingerprint, configuringCollectiveIdentifier.Host, profiles));
        });
        return Task.CompletedTask;
    }

    public Task DeleteProfileConfigurationsAsync()
    {
        Update(file => file.Configurations.Clear());
        return Task.CompletedTask;
    }

    /// <summary>
    /// The collective gave up control: its profiles become the user's.
    /// </summary>
    public Task RemoveConfiguringCollectiveForCaFingerprintAsync(string caFingerprint) => ChangeProfilesAsync(profile =>
    {
        if (profile.ConfiguringCollective == caFingerprint)
        {
            profile.ConfiguringCollective = null;
        }
    });

    /// <summary>
    /// The collective moved to its next CA: profiles follow with the new fingerprint.
    /// </summary>
    public Task MigrateProfilesCaFingerprintsAsync(string previousCaFingerprint, string nextCaFingerprint) => ChangeProfilesAsync(profile =>
    {
        if (profile.CaFingerprint == previousCaFingerprint)
        {
            profile.CaFingerprint = nextCaFingerprint;
        }

        if (profile.ConfiguringCollective == previousCaFingerprint)
        {
            profile.ConfiguringCollective = nextCaFingerprint;
        }
    });

    /// <summary>
    /// The current session, when it belongs to the selected profile's group (or is its own).
    /// </summary>
    public IEnumerable<SessionLogic> GetSessionsForCurrentProfile() =>
        SessionCollection?.CurrentSession is { } session && (session.Profile.ExtractedId == SelectedProfile?.ExtractedId || (session.Profile.Grouping != null && session.Profile.Grouping == SelectedProfile?.Grouping))
            ? [session]
            : [];

    public void ResetAllUnavailableAtForCurrentProfileGroup()
    {
        foreach (var profile in Profiles.Where(profile => profile.ExtractedId == SelectedProfile?.ExtractedId || (profile.Grouping != null && profile.Grouping == SelectedProfile?.Grouping)))
        {
            _unavailableSince.Remove(profile.ExtractedId ?? "");
        }

        foreach (var session in GetSessionsForCurrentProfile())
        {
            session.UnavailableAt = default;
        }
    }

    /// <summary>
    /// Forgets remembered credentials of every profile (their stored copies are removed by the
    /// session that signs out).
    /// </summary>
    public Task ClearRememberMeAsync()
    {
        foreach (var provider in Profiles.Select(profile => profile.IdentityProvider).OfType<CredentialProvider>())
        {
            provider.ClearRememberMe();
        }

        return Task.CompletedTask;
    }

    private async Task ChangeProfilesAsync(Action<Profile> change)
    {
        foreach (var profile in Profiles)
        {
            change(profile);
        }

        foreach (var profile in await FetchAllProfilesAsync().ConfigureAwait(false))
        {
            change(profile);
            await StoreProfileAsync(profile).ConfigureAwait(false);
        }
    }

    private SetupFile Read()
    {
        try
        {
            return File.Exists(_path) ? File.ReadAllText(_path).ToObject<SetupFile>() ?? new() : new();
        }
        catch (JsonException e)
        {
            Log.Error($"The profiles in '{_path}' cannot be read: {e.Message}");
            return new();
        }
    }

    private void Update(Action<SetupFile> change)
    {
        lock (_path)
        {
            var file = Read();
            change(file);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path + ".tmp", file.ToJson(Serializer.IndentedJson));
            File.Move(_path + ".tmp", _path, true);
        }
    }

    private static StoredProfile ToRecord(Profile profile) => new()
    {
        Id = profile.ExtractedId,
        Name = profile.Name,
        ControllerUrl = profile.ControllerUrl?.Url?.ToString(),
        SpaName = profile.ControllerUrl?.Spa?.Name,
        SpaKey = profile.ControllerUrl?.Spa?.Key,
        CaFingerprint = profile.CaFingerprint,
        ConfiguringCollective = profile.ConfiguringCollective,
        Grouping = profile.Grouping,
        IdentityProvider = profile.IdentityProvider?.ToContract(),
    };

    private static Profile? ToProfile(StoredProfile record)
    {
        if (!Uri.TryCreate(record.ControllerUrl, UriKind.Absolute, out var url))
        {
            Log.Warn($"Skipping stored profile '{record.Name}' without a controller URL.");
            return null;
        }

        var controllerUrl = new ControllerUrl(url, record.SpaKey == null ? null : new SpaConfig { Name = record.SpaName, Key = record.SpaKey });
        var identityProvider = record.IdentityProvider == null ? null : IdentityProvider.CreateDefaultProviderFromContract(record.IdentityProvider);
        var configuration = new ProfileConfiguration { Name = record.Name, ControllerUrl = controllerUrl, IdentityProviderName = record.IdentityProvider?.Name, CaFingerprint = record.CaFingerprint, Grouping = record.Grouping };
        return new Profile(configuration, identityProvider, record.ConfiguringCollective);
    }

    private sealed class SetupFile
    {
        public List<StoredProfile> Profiles { get; set; } = new();

        public List<StoredConfiguration> Configurations { get; set; } = new();
    }

    private sealed class StoredProfile
    {
        public string? Id { get; set; }

        public string Name { get; set; } = "";

        public string? ControllerUrl { get; set; }

        public string? SpaName { get; set; }

        public string? SpaKey { get; set; }

        public string? CaFingerprint { get; set; }

        public string? ConfiguringCollective { get; set; }

        public string? Grouping { get; set; }

        public ProviderNameObject? IdentityProvider { get; set; }
    }

    private sealed record StoredConfiguration(string CaFingerprint, string Host, List<ProfileContract> Profiles);
}
