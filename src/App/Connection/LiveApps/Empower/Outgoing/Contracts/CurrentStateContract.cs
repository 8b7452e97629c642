/*
 * Maps the status provider's state onto one serializable snapshot. FromStatusProvider reads the
 * app settings, their setup and update client data, the controller-defined client settings, the
 * pending consumer actions and the session details. From these it fills this class and the nested
 * contracts for profiles, actions, settings, sites and the update. Each nested contract either has
 * its own From method or is filled inline. System.Text.Json writes each property under its
 * JsonPropertyName, so those strings are what the UI reads: renaming a C# property leaves the JSON
 * unchanged, but editing an attribute changes the name sent over the wire.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// The state of the client that the UI shows, sent as the currentState notification. It is built
/// from what <see cref="StatusProvider"/> exposes, nothing else.
/// </summary>
public class CurrentStateContract
{
    /// <summary>
    /// Holds whatever ToString returns for the provider's connection status, not the value itself.
    /// </summary>
    [JsonPropertyName("connectionStatus")]
    public string ConnectionStatus { get; set; }

    [JsonPropertyName("suspended")]
    public bool Suspended { get; set; }

    /// <summary>
    /// Holds one entry per setup profile, in setup order; the list is empty when setup holds none.
    /// </summary>
    [JsonPropertyName("profiles")]
    public List<UiProfileContract> Profiles { get; set; }

    /// <summary>
    /// The id of the selected profile.
    /// </summary>
    [JsonPropertyName("selectedProfile")]
    public string? SelectedProfile { get; set; }

    [JsonPropertyName("setupLoading")]
    public bool SetupLoading { get; set; }

    [JsonPropertyName("setupError")]
    public string? SetupError { get; set; }

    /// <summary>
    /// Mirrors the setup flag, which SetMimeUrlContractLogic sets from the URL's AutoLogin flag.
    /// </summary>
    [JsonPropertyName("userApprovalPending")]
    public bool UserApprovalPending { get; set; }

    [JsonPropertyName("profileSelectionOngoing")]
    public bool ProfileSelectionOngoing { get; set; }

    /// <summary>
    /// Once, in the first state after a collective failover completed.
    /// </summary>
    [JsonPropertyName("collectiveFailoverJustCompleted")]
    public bool CollectiveFailoverJustCompleted { get; set; }

    /// <summary>
    /// Lists every pending consumer action, each mapped by UiActionContract.FromAction, in the
    /// order the provider gives them.
    /// </summary>
    [JsonPropertyName("pendingActions")]
    public List<UiActionContract> PendingActions { get; set; }

    [JsonPropertyName("settings")]
    public UiSettingsContract Settings { get; set; }

    /// <summary>
    /// Holds three nullable flags; UiControllerSettingsContract shows how a null arises.
    /// </summary>
    [JsonPropertyName("controllerSettings")]
    public UiControllerSettingsContract ControllerSettings { get; set; }

    [JsonPropertyName("sites")]
    public List<UiSiteContract> Sites { get; set; }

    [JsonPropertyName("username")]
    public string? Username { get; set; }

    /// <summary>
    /// The names of the entitlements the signed-in user has, by site name.
    /// </summary>
    [JsonPropertyName("entitlements")]
    public Dictionary<string, List<string?>> Entitlements { get; set; }

    [JsonPropertyName("helpUrl")]
    public string? HelpUrl { get; set; }

    [JsonPropertyName("update")]
    public UiUpdateContract Update { get; set; }

    /// <summary>
    /// Every call builds new lists, dictionaries and nested objects, so a contract already built
    /// does not change when the provider does; build a new one for each state that is sent.
    /// </summary>
    public static CurrentStateContract FromStatusProvider(StatusProvider statusProvider)
    {
        var appSettings = statusProvider.AppSettings;
        var setup = appSettings.Setup;
        var updateClientData = appSettings.UpdateClientData;
        // Several edge cases are handled in the mapping. Null setup profiles become an empty list,
        // and SelectedProfile is null when nothing is selected. Entitlements keeps every site key
        // together with the names of that site's entitlements, so a site with none maps to an
        // empty list. For example, a site keyed A whose entitlements are named x and y becomes A:
        // [x, y].
        return new CurrentStateContract
        {
            ConnectionStatus = statusProvider.ConnectionStatus.ToString(),
            Suspended = statusProvider.Suspended,
            Profiles = (setup.Profiles ?? []).ToList().Select(UiProfileContract.FromProfile).ToList(),
            SelectedProfile = setup.SelectedProfile?.ExtractedId,
            SetupLoading = setup.Loading,
            SetupError = setup.ErrorMessage,
            UserApprovalPending = setup.UserApprovalPending,
            ProfileSelectionOngoing = statusProvider.ProfileSelectionOngoing,
            CollectiveFailoverJustCompleted = statusProvider.CollectiveFailoverJustCompleted,
            PendingActions = statusProvider.GetPendingConsumerActions().Select(UiActionContract.FromAction).ToList(),
            Settings = new UiSettingsContract
            {
                ClientType = appSettings.ClientType.ToString(),
                AutoStart = appSettings.AutoStart,
                AutoSaml = appSettings.AutoSaml,
                PinCaching = appSettings.PinCaching,
                NoIntroMessage = appSettings.NoIntroMessage
            },
            ControllerSettings = UiControllerSettingsContract.FromControllerSettings(statusProvider.ClientSettings),
            Sites = UiSiteContract.FromSessionDetails(statusProvider.SessionDetailsHandler.SessionDetails),
            Username = statusProvider.SessionDetailsHandler.SessionDetails.Username,
            Entitlements = statusProvider.SessionDetailsHandler.SessionDetails.Entitlements.ToDictionary(
                site => site.Key, site => site.Value.Entitlements.Select(entitlement => entitlement.Name).ToList()),
            HelpUrl = statusProvider.HelpUrl,
            Update = new UiUpdateContract
            {
                Pending = statusProvider.HasPendingVersionUpdate,
                UpdateLink = updateClientData.UpdateLink,
                IsDownloading = updateClientData.IsDownloading,
                IsClientUpdating = updateClientData.IsClientUpdating,
                HasError = updateClientData.HasError,
                ErrorMessage = updateClientData.ErrorMessage
            }
        };
    }
}

/// <summary>
/// Describes one profile as the UI lists it. Its Id comes from ExtractedId, the same source as
/// SelectedProfile, so the UI can match the two.
/// </summary>
public class UiProfileContract
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("controllerUrl")]
    public string? ControllerUrl { get; set; }

    [JsonPropertyName("identityProvider")]
    public string? IdentityProvider { get; set; }

    [JsonPropertyName("group")]
    public string? Group { get; set; }

    /// <summary>
    /// ControllerUrl is null when the profile has no controller URL or that URL has no Url, and
    /// IdentityProvider is null when none is set; Group is taken from Grouping.
    /// </summary>
    public static UiProfileContract FromProfile(Profile profile) => new()
    {
        Id = profile.ExtractedId,
        Name = profile.Name,
        ControllerUrl = profile.ControllerUrl?.Url?.ToString(),
        IdentityProvider = profile.IdentityProvider?.Name,
        Group = profile.Grouping
    };
}

/// <summary>
/// A pending user action (a prompt the UI shows); the UI answers it by its id.
/// </summary>
public class UiActionContract
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; }

    [JsonPropertyName("text")]
    public string? Text { get; set; }

    /// <summary>
    /// Holds the message of the action's error, or null when the action has none.
    /// </summary>
    [JsonPropertyName("error")]
    public string? Error { get; set; }

    /// <summary>
    /// The action as the UI shows it.
    /// </summary>
    public static UiActionContract FromAction(IAction action) => new()
    {
        Id = action.Id,
        Type = action.Type,
        Text = action.Text,
        Error = action.ErrorMessage?.Message
    };
}

/// <summary>
/// Copied field by field from app settings; ClientType arrives as its ToString text.
/// </summary>
public class UiSettingsContract
{
    [JsonPropertyName("clientType")]
    public string ClientType { get; set; }

    [JsonPropertyName("autoStart")]
    public bool AutoStart { get; set; }

    [JsonPropertyName("autoSaml")]
    public bool AutoSaml { get; set; }

    [JsonPropertyName("pinCaching")]
    public bool PinCaching { get; set; }

    [JsonPropertyName("noIntroMessage")]
    public bool NoIntroMessage { get; set; }
}

/// <summary>
/// A site of the current session and its status.
/// </summary>
public class UiSiteContract
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>
    /// Status is passed through unchanged from the session's site.
    /// </summary>
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    /// <summary>
    /// The sites of the session as the UI shows them.
    /// </summary>
    public static List<UiSiteContract> FromSessionDetails(SessionDetails sessionDetails) =>
        sessionDetails.Sites.ToList().Select(site => new UiSiteContract { Name = site.Name, Description = site.Description, Status = site.Status }).ToList();
}

/// <summary>
/// Pending comes from the provider's pending version update flag; every other field comes from the
/// update client data in app settings.
/// </summary>
public class UiUpdateContract
{
    [JsonPropertyName("pending")]
    public bool Pending { get; set; }

    [JsonPropertyName("updateLink")]
    public string? UpdateLink { get; set; }

    [JsonPropertyName("isDownloading")]
    public bool IsDownloading { get; set; }

    [JsonPropertyName("isClientUpdating")]
    public bool IsClientUpdating { get; set; }

    [JsonPropertyName("hasError")]
    public bool HasError { get; set; }

    [JsonPropertyName("errorMessage")]
    public string? ErrorMessage { get; set; }
}
