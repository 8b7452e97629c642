namespace Shared.Client.App;

using System.Security.Cryptography;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Extensions;

/// <summary>
/// The client settings, kept in settings.json of the data folder. A headless client runs as a
/// service (<see cref="IsService"/>) and a web client as web (<see cref="IsWeb"/>).
/// </summary>
public class SettingsManager : ISettingsManager
{
    public SettingsManager(string dataFolder, ClientType clientType)
    {
        Store = new JsonFileStore(Path.Combine(dataFolder, "settings.json"));
        IsService = clientType == ClientType.Headless;
        IsWeb = clientType == ClientType.Web;
    }

    internal JsonFileStore Store { get; }

    public bool IsService { get; }

    public bool IsWeb { get; }

    public string? Profile
    {
        get => Store.Get<string>("profile");
        set => Store.Set("profile", value);
    }

    public List<string>? DefaultProfiles => Store.Get<List<string>>("defaultProfiles");

    public Uri? ControllerUrl => Uri.TryCreate(Store.Get<string>("controllerUrl"), UriKind.Absolute, out var url) ? url : null;

    /// <summary>
    /// The getter hands out a <see cref="List{T}"/>.
    /// </summary>
    public IReadOnlyList<string>? ProfilesControlledByAdminCollectives
    {
        get => Store.Get<List<string>>("profilesControlledByAdminCollectives");
        set => Store.Set("profilesControlledByAdminCollectives", value?.ToList());
    }

    public bool AutoStart
    {
        get => Store.Get<bool>("autoStart");
        set => Store.Set("autoStart", value);
    }

    public bool AutoSaml
    {
        get => Store.Get<bool>("autoSaml");
        set => Store.Set("autoSaml", value);
    }

    public bool PinCaching
    {
        get => Store.Get<bool>("pinCaching");
        set => Store.Set("pinCaching", value);
    }

    public bool NoIntroMessage
    {
        get => Store.Get<bool>("noIntroMessage");
        set => Store.Set("noIntroMessage", value);
    }

    public UiControllerSettingsContract UiControllerSettings
    {
        get => Store.Get<UiControllerSettingsContract>("uiControllerSettings") ?? UiControllerSettingsContract.FromControllerSettings(null);
        set => Store.Set("uiControllerSettings", value);
    }

    public TimeoutSettings TimeoutSettings { get; } = new();

    /// <summary>
    /// The key that protects stored credentials, made once per data folder.
    /// </summary>
    internal string CryptoKey => Store.GetOrCreate("cryptoKey", () => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));

    /// <summary>
    /// The id this device reports, made once per data folder.
    /// </summary>
    internal string DeviceId => Store.GetOrCreate("deviceId", () => Guid.NewGuid().ToString());

    public void AddOrUpdateConfirmedMessageOfTheDay(string messageOfTheDay)
    {
        Store.Set("confirmedMessagesOfTheDay", Store.Get<List<string>>("confirmedMessagesOfTheDay").AddIfNotPresent(messageOfTheDay));
    }

    public bool IsMessageOfTheDayConfirmed(string messageOfTheDay) => Store.Get<List<string>>("confirmedMessagesOfTheDay")?.Contains(messageOfTheDay) == true;

    public void Wipe()
    {
        Store.Replace(new());
    }
}
