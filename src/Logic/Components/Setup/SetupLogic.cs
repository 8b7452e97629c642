/*
 * Runs every change to the client setup through one queue of async work items, so that profile
 * retrieval, creation, selection, removal and collective-pushed profile configurations run one at
 * a time in the order they were requested. Public methods mostly enqueue a closure and raise
 * OnSetupWillBeUpdated. Some also return a TaskCompletionSource task that completes only when that
 * item runs. ProcessAsync drains the queue and raises OnSetupUpdated after each item. In service
 * or web mode it re-enqueues retrieval on an increasing retry timer while no setup has been
 * created. Retrieval applies pending configurations from disk, preloads and selects a profile, and
 * falls back to migrating default profiles or the controller URL from settings when no profile
 * exists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Client.Resources;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Extensions;
using Log = Shared.Debug.Log;

namespace Shared.Client.Logic.Components.Setup {
	public class SetupLogic {
		public delegate void InitializeSetupResult(string? errorMessage);

		public delegate void SetupUpdated();

		public event Action? OnSetupWillBeUpdated;

		public event SetupUpdated? OnSetupUpdated;

		public event InitializeSetupResult? OnInitializeSetupResult;

		/// <summary>
		/// Set to true only in InitializeSetupAsync, once at least one stored default profile or
		/// controller URL passes validation; nothing here resets it.
		/// </summary>
		public bool WillMigrate { get; private set; }

		private readonly Setup _currentSetup;
		private readonly ISettingsManager _settingsManager;
		private readonly Func<IControllerLoginApi?> _controllerLoginApiFactory;
		/// <summary>
		/// Items run only inside ProcessAsync, one after another in enqueue order; every returned
		/// completion task depends on ProcessAsync being called.
		/// </summary>
		private readonly ConcurrentQueue<Func<Task>> _taskProcessingQueue = new();
		private readonly RetryTimer _headlessRetryTimer;

		public SetupLogic(Setup setup, ISettingsManager settingsManager, Func<IControllerLoginApi?> controllerLoginApiFactory) {
			_currentSetup = setup;
			_settingsManager = settingsManager;
			_controllerLoginApiFactory = controllerLoginApiFactory;
			_headlessRetryTimer = new RetryTimerIncreasing(1, 30, RetryTimer.TimerState.Due);
			// Only enqueues the first retrieval; nothing runs until the owner calls ProcessAsync.
			RetrieveSetupAsync();
		}

		/// <summary>
		/// Despite the name this returns at once after enqueueing; the retrieval itself runs later
		/// in ProcessAsync.
		/// </summary>
		public void RetrieveSetupAsync() {
			_taskProcessingQueue.Enqueue(async () => {
				if (_settingsManager.IsService || _settingsManager.IsWeb) {
					// In headless modes the retry timer restarts, so ProcessAsync waits for it
					// before enqueueing another retrieval if the setup is still not created.
					_headlessRetryTimer.Start(Time.GetTimeInSecondsSinceStart());
				}

				// Pending configurations are applied before the preload so the preloaded profile
				// list already contains them.
				await ApplyProfileConfigurationsFromDiskCoreAsync().ConfigureAwait(false);

				await _currentSetup.PreloadAsync().ConfigureAwait(false);
				List<string?> profileIds = _currentSetup.Profiles.Select(p => p?.ExtractedId).ToList();
				string? selectedProfileId = _settingsManager.Profile;

				if (profileIds.Count == 0) {
					Log.Info("No profiles found. Checking stored setup.");
					await InitializeSetupAsync().ConfigureAwait(false);
				} else {
					// A stored selection that is missing from the list falls back to the first
					// profile and is written back to settings; e.g. ids [a, b] with setting c
					// selects a. The first id may itself be null, which the next check catches.
					if (!profileIds.Contains(selectedProfileId)) {
						string firstProfileId = profileIds.First();
						_settingsManager.Profile = firstProfileId;
						selectedProfileId = firstProfileId;
					}
					if (selectedProfileId == null) {
						Log.Warn("Selected profile is null. Cannot set null profile.");
					} else {
						await _currentSetup.SetProfileAsync(selectedProfileId).ConfigureAwait(false);
					}
				}
			});
			// Raised right after enqueueing, before the queued work has run.
			OnSetupWillBeUpdated?.Invoke();
		}

		private async Task InitializeSetupAsync() {
			_currentSetup.ErrorMessage = null;
			List<string> storedProfiles = _settingsManager.DefaultProfiles ?? new List<string>();
			string? controllerUrl = _settingsManager.ControllerUrl?.ToString();

			// Candidates are the stored default profiles plus the controller URL; empty or invalid
			// entries are dropped, and CheckProfile records an error message for each rejected
			// one.
			IEnumerable<string> allUrls = storedProfiles.Append(controllerUrl).Where(x => !string.IsNullOrEmpty(x) && CheckProfile(x)).ToList();

			if (!allUrls.Any()) {
				Log.Info("No setup is stored.");
				// Separates "something was configured but none of it is valid" from "nothing
				// configured"; ??= keeps the specific error CheckProfile stored and uses the
				// generic one only if none was set.
				if (storedProfiles.Any() || !string.IsNullOrEmpty(controllerUrl)) {
					_currentSetup.ErrorMessage ??= DisplayMessages.InvalidControllerUrl;
					OnInitializeSetupResult?.Invoke(_currentSetup.ErrorMessage);
				} else {
					OnInitializeSetupResult?.Invoke("No profiles configured.");
				}

				return;
			}

			Log.Info("Found stored default profile(s).");
			WillMigrate = true;

			List<Profile> profiles = new();
			// Each candidate is tried separately, so one failure doesn't stop the rest; only the
			// last ErrorMessageException message is kept, and other exception types leave the
			// method.
			foreach (string url in allUrls) {
				try {
					Profile profile = await CreateProfileAsync(url).ConfigureAwait(false);
					profiles.Add(profile);
				} catch (ErrorMessageException ex) {
					_currentSetup.ErrorMessage = ex.ErrorMessage.Message; // Set errorMessage to latest error message
				}
			}

			if (profiles.Count > 0) {
				await _currentSetup.PreloadAsync().ConfigureAwait(false);
				// Prefers the profile whose id matches the settings selection and otherwise takes
				// the last profile created.
				Profile profileToSet = profiles.Find(profile => profile.ExtractedId == _settingsManager.Profile) ?? profiles.Last();
				_currentSetup.SetProfile(profileToSet);
			}

			// Reports null only when no error was recorded; a partial migration still reports the
			// last error even though some profiles were created.
			OnInitializeSetupResult?.Invoke(_currentSetup.ErrorMessage);
		}

		/// <summary>
		/// Returns true when the URL validates against the collectives that control profiles; a
		/// UrlException is logged, its user-friendly text is stored as the setup error, and false
		/// is returned. Other exception types propagate.
		/// </summary>
		private bool CheckProfile(string url) {
			try {
				UrlFormatter.ValidateControllerUrl(url, _settingsManager.ProfilesControlledByAdminCollectives, out _);
				return true;
			} catch (UrlException ex) {
				if (ex.UserFriendlyError == DisplayMessages.ProfilesControlledByAdmin) {
					Log.Warn(
							"Stored profile cannot be applied because the Collective's Client profile configuration still has control. Please use the configurator tool to re-claim control.");
				} else {
					Log.Warn(ex.Message);
				}

				_currentSetup.ErrorMessage = ex.UserFriendlyError;
				return false;
			}
		}

		/// <summary>
		/// The returned task completes only when ProcessAsync reaches this item.
		/// </summary>
		public Task AcceptUserApprovalAsync() {
			TaskCompletionSource completionSource = new();
			_taskProcessingQueue.Enqueue(() => {
				_currentSetup.AcceptUserApproval();
				completionSource.SetResult();
				return Task.CompletedTask;
			});
			return completionSource.Task;
		}

		/// <summary>
		/// Calls straight through without the queue, so it can run alongside queued work.
		/// </summary>
		public Task<Profile?> FindProfileAsync(Uri controllerUrl, string? identityProviderName) => _currentSetup.FindProfileAsync(controllerUrl, identityProviderName);

		public async Task<IList<Profile>> ListProfilesAsync() => await _currentSetup.FetchAllProfilesAsync().ConfigureAwait(false);

		/// <summary>
		/// Failures are passed to the returned task rather than thrown, so the queued item never
		/// throws and ProcessAsync keeps draining.
		/// </summary>
		public Task<Profile> CreateNewProfileAsync(string url) {
			OnSetupWillBeUpdated?.Invoke();

			TaskCompletionSource<Profile> completionSource = new();

			_taskProcessingQueue.Enqueue(async () => {
				try {
					Profile profile = await CreateProfileAsync(url).ConfigureAwait(false);
					// Ensure new profile is set as selected
					_currentSetup.SetProfile(profile);
					_currentSetup.SynchronizeProfile(profile);
					completionSource.SetResult(profile);
				} catch (Exception ex) {
					completionSource.SetException(ex);
				}
			});

			return completionSource.Task;
		}

		/// <summary>
		/// Validates the URL, optionally logs in to the controller to get an identity provider,
		/// token and CA fingerprint, then stores the new profile together with the token.
		/// </summary>
		private async Task<Profile> CreateProfileAsync(string url) {
			Log.Info("Creating a profile.");
			try {
				// The distinct non-empty collectives that configured stored profiles are passed to
				// URL validation.
				List<string?> configuringCollectivesControllingProfiles = (await _currentSetup.FetchAllProfilesAsync().ConfigureAwait(false)).Select(x => x?.ConfiguringCollective).Distinct().Where(x => !string.IsNullOrEmpty(x)).ToList();
				Uri controllerUrl = UrlFormatter.ValidateControllerUrl(url, configuringCollectivesControllingProfiles, out UrlConfigContract urlConfig);
				ControllerUrl controllerUrlWithSpa = new(controllerUrl, urlConfig.Spa);
				using IControllerLoginApi? controllerLoginApi = _controllerLoginApiFactory();
				IdentityProvider? identityProvider = null;
				string? jwtToken = null;
				string? caFingerprint = null;
				// If the factory returns no login API or the URL config has no identity provider
				// name, the profile is stored without identity provider or token and keeps the URL
				// config's CA fingerprint.
				if (controllerLoginApi != null) {
					if (urlConfig.IdentityProviderName == null) {
						Log.Warn("URL config identity provider name is null. Cannot initialize controller.");
					} else {
						(identityProvider, jwtToken, caFingerprint) =
								await controllerLoginApi.InitializeControllerAsync(controllerUrlWithSpa, urlConfig.CaFingerprint, urlConfig.IdentityProviderName, urlConfig.NextCaFingerprint).ConfigureAwait(false);
					}
				}

				// Without a configured name the host and provider name are joined, e.g. host h and
				// provider p give "h-p"; with no provider the name is "h-".
				string profileName = urlConfig.ProfileName ?? $"{controllerUrl.Host}-{identityProvider?.Name}";
				Profile profile = new(profileName, controllerUrlWithSpa, caFingerprint ?? urlConfig.CaFingerprint, identityProvider);
				await _currentSetup.StoreProfileAsync(profile, jwtToken).ConfigureAwait(false);
				// A successful creation returns the headless retry timer to its default.
				_headlessRetryTimer.ResetToDefault();
				return profile;
			} catch (UrlException ex) {
				Log.Info(ex.Message);
				throw new ErrorMessageException(ex.UserFriendlyError);
			} catch (Exception e) {
				Log.Warn("Failed to create profile: " + e.Message);
				throw;
			}
		}

		/// <summary>
		/// Queued wrapper: errors are logged and passed to the returned task instead of escaping
		/// into ProcessAsync.
		/// </summary>
		public Task ApplyProfileConfigurationsFromDiskAsync() {
			TaskCompletionSource completionSource = new();
			_taskProcessingQueue.Enqueue(async () => {
				try {
					await ApplyProfileConfigurationsFromDiskCoreAsync().ConfigureAwait(false);
					completionSource.SetResult();
				} catch (Exception e) {
					Log.Error("Failed to apply profile configuration: " + e.Message);
					completionSource.SetException(e);
				}
			});

			OnSetupWillBeUpdated?.Invoke();
			return completionSource.Task;
		}

		/// <summary>
		/// Pending configurations are read and deleted before they are applied. A pair that fails
		/// is logged and skipped, so it is not retried from disk, and the remaining pairs are still
		/// applied.
		/// </summary>
		private async Task ApplyProfileConfigurationsFromDiskCoreAsync() {
			IEnumerable<(ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, List<ProfileContract> profileContracts)> configuringCollectiveIdentifierProfilesPairs = await _currentSetup.GetAndDeleteProfileConfigurationsAsync().ConfigureAwait(false);

			foreach ((ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, List<ProfileContract> profileContracts) in configuringCollectiveIdentifierProfilesPairs) {
				try {
					await ApplyProfileConfigurationCoreAsync(profileContracts.ToProfileConfigurations(), configuringCollectiveIdentifier).ConfigureAwait(false);
				} catch (Exception e) {
					Log.Error("Failed to apply profile configuration: " + e.Message);
				}
			}
		}

		/// <summary>
		/// Returns true only when changes were stored for later and the configuration is not
		/// silent. When the collective no longer controls profiles, its fingerprint is removed from
		/// stored profiles and from the settings list, and false is returned.
		/// </summary>
		public async Task<bool> HandleProfileConfigurationAsync(ProfileSettingsContract profileSettings, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyProfilesDirectly) {
			if (!profileSettings.ControlledByAdmin) {
				await _currentSetup.RemoveConfiguringCollectiveForCaFingerprintAsync(configuringCollectiveIdentifier.CaFingerprint).ConfigureAwait(false);
				_settingsManager.ProfilesControlledByAdminCollectives = _settingsManager.ProfilesControlledByAdminCollectives?.RemoveIfPresent(configuringCollectiveIdentifier.CaFingerprint) as List<string>;
				return false;
			}

			List<ProfileConfiguration> configuredProfiles = profileSettings.Profiles.ToProfileConfigurations();
			List<Profile> storedProfiles = _currentSetup.Profiles;

			try {
				// Any new, changed, user-added or removed profile counts as a change; otherwise
				// pending configurations are deleted.
				if (configuredProfiles.SelectNewProfiles(storedProfiles).Any() || configuredProfiles.SelectProfilesToBeUpdated(storedProfiles, configuringCollectiveIdentifier.CaFingerprint).Any() ||
						storedProfiles.SelectProfilesAddedByUser(configuringCollectiveIdentifier).Any() ||
						storedProfiles.SelectRemovedProfiles(configuredProfiles, configuringCollectiveIdentifier.CaFingerprint).Any()) {
					// Applying directly awaits the queued apply, so this call finishes only after
					// ProcessAsync has run that item.
					if (applyProfilesDirectly) {
						await ApplyProfileConfigurationAsync(configuredProfiles, configuringCollectiveIdentifier).ConfigureAwait(false);
					} else {
						// The raw contracts are kept on disk; a later
						// ApplyProfileConfigurationsFromDiskAsync or retrieval applies them.
						await _currentSetup.StoreProfileConfigurationAsync(configuringCollectiveIdentifier, profileSettings.Profiles).ConfigureAwait(false);
						return !profileSettings.Silent;
					}
				} else {
					// No profile configuration could be parsed, or no changes need to be made
					await _currentSetup.DeleteProfileConfigurationsAsync().ConfigureAwait(false);
				}
			} catch (ArgumentException e) {
				Log.Error("Failed to receive profile configuration: " + e.Message);
			}

			return false;
		}

		/// <summary>
		/// The exception is set on the returned task and also rethrown, so it leaves ProcessAsync
		/// as well; TrySetException is used because the inner method may already have set it.
		/// </summary>
		private Task ApplyProfileConfigurationAsync(List<ProfileConfiguration> configuredProfiles, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier) {
			OnSetupWillBeUpdated?.Invoke();

			TaskCompletionSource completionSource = new();

			_taskProcessingQueue.Enqueue(async () => {
				try {
					await ApplyProfileConfigurationCompletableAsync(configuredProfiles, configuringCollectiveIdentifier, completionSource).ConfigureAwait(false);
				} catch (Exception e) {
					completionSource.TrySetException(e);
					throw;
				}
			});

			return completionSource.Task;
		}

		private async Task ApplyProfileConfigurationCompletableAsync(List<ProfileConfiguration> configuredProfiles, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier,
				TaskCompletionSource completionSource) {
			try {
				await ApplyProfileConfigurationCoreAsync(configuredProfiles, configuringCollectiveIdentifier).ConfigureAwait(false);
				completionSource.SetResult();
			} catch (Exception e) {
				completionSource.SetException(e);
				throw;
			}
		}

		/// <summary>
		/// Marks the collective as controlling before the diff, then sorts stored and configured
		/// profiles into ones to initialize, update or remove and applies them in that order.
		/// </summary>
		private async Task ApplyProfileConfigurationCoreAsync(List<ProfileConfiguration> configuredProfiles, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier) {
			Log.Info("Applying profile configuration from collective");
			_settingsManager.ProfilesControlledByAdminCollectives = _settingsManager.ProfilesControlledByAdminCollectives.AddIfNotPresent(configuringCollectiveIdentifier.CaFingerprint);

			List<Profile> storedProfiles = (await _currentSetup.FetchAllProfilesAsync().ConfigureAwait(false)).ToList();

			List<Profile> profilesToStore = new();
			List<ProfileConfiguration> profilesToInitializeAndStore = new();
			IEnumerable<ProfileConfiguration> newConfiguredProfiles = configuredProfiles.SelectNewProfiles(storedProfiles);
			IEnumerable<Profile> profilesToBeUpdated = configuredProfiles.SelectProfilesToBeUpdated(storedProfiles, configuringCollectiveIdentifier.CaFingerprint);
			IEnumerable<Profile> profilesAddedByUser = storedProfiles.SelectProfilesAddedByUser(configuringCollectiveIdentifier);
			List<Profile> profilesToRemove = storedProfiles.SelectRemovedProfiles(configuredProfiles, configuringCollectiveIdentifier.CaFingerprint).ToList();

			profilesToInitializeAndStore.AddRange(newConfiguredProfiles);
			profilesToStore.AddRange(profilesToBeUpdated);

			// Each profile the user added is matched against the configuration. With no match it
			// is removed. With the same identity provider name (case-insensitive) it is
			// overwritten and keeps its provider. Otherwise it is re-initialized against the new
			// provider.
			foreach (Profile profile in profilesAddedByUser) {
				ProfileConfiguration? configuredProfile = configuredProfiles.FirstOrDefault(configuredProfile => configuredProfile.IsSameProfileAs(profile));
				if (configuredProfile == null) {
					profilesToRemove.Add(profile);
				} else if (profile?.IdentityProvider?.Name?.Equals(configuredProfile.IdentityProviderName, StringComparison.InvariantCultureIgnoreCase) == true) {
					// Update existing profile with configured values
					profilesToStore.Add(new Profile(configuredProfile, profile.IdentityProvider, configuringCollectiveIdentifier.CaFingerprint));
				} else {
					// IdP changed, need to re-authenticate (profileConfiguration will replace profile in Store)
					profilesToInitializeAndStore.Add(configuredProfile);
				}
			}

			foreach (ProfileConfiguration profile in profilesToInitializeAndStore) {
				Log.Info($"Initializing new {profile.ToLogString()}.");
				await InitializeAndStoreProfileAsync(profile, configuringCollectiveIdentifier.CaFingerprint).ConfigureAwait(false);
			}

			foreach (Profile? profile in profilesToRemove) {
				Log.Info($"Adding {profile?.ToLogString()} to remove queue.");
				// Removal is only enqueued; it runs after the current item, normally within the
				// same ProcessAsync drain.
				RemoveProfileAsync(profile);
			}

			foreach (Profile profile in profilesToStore) {
				Log.Info($"Updating {profile.ToLogString()}.");
				await _currentSetup.StoreProfileAsync(profile).ConfigureAwait(false);
			}

			// After preloading, any pending configurations are read and discarded because they are
			// now applied.
			await _currentSetup.PreloadAsync().ConfigureAwait(false);
			await _currentSetup.GetAndDeleteProfileConfigurationsAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// A profile without a controller URL or identity provider name is skipped with a warning;
		/// the next CA fingerprint is always passed as null here.
		/// </summary>
		private async Task InitializeAndStoreProfileAsync(ProfileConfiguration profile, string? configuringCollective) {
			if (profile.ControllerUrl == null) {
				Log.Warn("Configuration profile controller URL is null. Cannot initialize and store profile.");
				return;
			}
			if (profile.IdentityProviderName == null) {
				Log.Warn("Configuration profile identity provider name is null. Cannot initialize and store profile.");
				return;
			}
			string? nextCaFingerprint = null;
			using IControllerLoginApi? controllerLoginApi = _controllerLoginApiFactory();
			IdentityProvider? identityProvider = null;
			string? jwt = null;
			if (controllerLoginApi != null) {
				(identityProvider, jwt, _) = await controllerLoginApi.InitializeControllerAsync(profile.ControllerUrl, profile.CaFingerprint, profile.IdentityProviderName, nextCaFingerprint).ConfigureAwait(false);
			}

			await _currentSetup.StoreProfileAsync(new Profile(profile, identityProvider, configuringCollective), jwt).ConfigureAwait(false);
		}

		/// <summary>
		/// The same-profile check happens when the item runs, not when it is enqueued, so it sees
		/// earlier queued selections.
		/// </summary>
		public void SetProfileAsync(string profileId) {
			OnSetupWillBeUpdated?.Invoke();
			_taskProcessingQueue.Enqueue(async () => {
				if (_currentSetup.SelectedProfile?.ExtractedId == profileId) {
					Log.Info("Ignoring profile change to the same profile.");
					return;
				}
				await _currentSetup.SetProfileAsync(profileId).ConfigureAwait(false);
			});
		}

		public void RefreshSelectedProfile() {
			// Refreshes only when the selected profile has both an id and a grouping; the queued
			// item checks again because the selection can change before it runs.
			if (_currentSetup.SelectedProfile is not {ExtractedId: not null, Grouping: not null}) {
				return;
			}

			OnSetupWillBeUpdated?.Invoke();
			_taskProcessingQueue.Enqueue(async () => {
				if (_currentSetup.SelectedProfile == null) {
					throw new NoNullAllowedException("SelectedProfile is null");
				}

				await _currentSetup.SetProfileAsync(_currentSetup.SelectedProfile.ExtractedId).ConfigureAwait(false);
			});
		}

		/// <summary>
		/// Uses the latest UnavailableAt across the current profile's sessions, e.g. a value six
		/// minutes old gives true and one exactly five minutes old gives false.
		/// </summary>
		public bool ShouldTryReconnectOnTokenRenewal() {
			DateTimeOffset lastRefreshed = _currentSetup.GetSessionsForCurrentProfile().Max(s => s.UnavailableAt);
			return (DateTimeOffset.Now - lastRefreshed).TotalMinutes > 5;
		}

		public void ResetAllUnavailableAtForCurrentProfileGroup() {
			_currentSetup.ResetAllUnavailableAtForCurrentProfileGroup();
		}

		public void RemoveProfileAsync(Profile? profile) {
			OnSetupWillBeUpdated?.Invoke();
			_taskProcessingQueue.Enqueue(async () => await _currentSetup.RemoveProfileAsync(profile).ConfigureAwait(false));
		}

		/// <summary>
		/// Items enqueued while draining run in the same loop. An item that throws leaves this
		/// method and keeps the rest queued. The method returns true only when the queue is empty
		/// and a setup exists.
		/// </summary>
		public async Task<bool> ProcessAsync(Time currentTime) {
			if (!_taskProcessingQueue.IsEmpty) {
				while (_taskProcessingQueue.TryDequeue(out Func<Task>? processSetupTask)) {
					await processSetupTask().ConfigureAwait(false);
					OnSetupUpdated?.Invoke();
				}
			} else if ((_settingsManager.IsService || _settingsManager.IsWeb) && !_currentSetup.Created) {
				// Returning here also skips clearing the Loading flag below.
				if (!_headlessRetryTimer.IsDue(currentTime)) {
					return false;
				}

				RetrieveSetupAsync();
			}

			// Loading is cleared once the queue is empty, with one more update notification.
			if (_taskProcessingQueue.IsEmpty && _currentSetup.Loading) {
				_currentSetup.Loading = false;
				OnSetupUpdated?.Invoke();
			}

			return _taskProcessingQueue.IsEmpty && _currentSetup.Created;
		}

		public void ReloadProfilesForWebAsync() {
			if (_currentSetup.Loading) {
				return;
			}

			// Discards all pending items; tasks returned for discarded items never complete.
			_taskProcessingQueue.Clear();
			OnSetupWillBeUpdated?.Invoke();
			_taskProcessingQueue.Enqueue(async () => {
				Log.Info("Reloading profiles.");
				await _currentSetup.ReloadProfilesForWebAsync().ConfigureAwait(false);
				// Enqueues a full retrieval after the reload, which the same ProcessAsync drain
				// then runs.
				RetrieveSetupAsync();
			});
		}
	}
}
