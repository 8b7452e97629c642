/*
 * Describes the settings the client reads and changes. Whether it runs as a service or as web is
 * fixed at construction. In SettingsManager each property reads or writes one key of settings.json
 * on every access, and each write is saved at once.
 */
namespace Shared.Client.App.Interfaces;

using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;

public interface ISettingsManager
{
    bool IsService { get; }

    bool IsWeb { get; }

    /// <summary>
    /// In SettingsManager, setting null removes the key from settings.json instead of storing a
    /// null.
    /// </summary>
    string? Profile { get; set; }

    List<string>? DefaultProfiles { get; }

    Uri? ControllerUrl { get; }

    IReadOnlyList<string>? ProfilesControlledByAdminCollectives { get; set; }

    bool AutoStart { get; set; }

    bool AutoSaml { get; set; }

    bool PinCaching { get; set; }

    bool NoIntroMessage { get; set; }

    UiControllerSettingsContract UiControllerSettings { get; set; }

    TimeoutSettings TimeoutSettings { get; }

    void AddOrUpdateConfirmedMessageOfTheDay(string messageOfTheDay);

    bool IsMessageOfTheDayConfirmed(string messageOfTheDay);

    /// <summary>
    /// In SettingsManager this replaces the whole file with an empty object, so the crypto key and
    /// device id are also dropped and made anew the next time they are read.
    /// </summary>
    void Wipe();
}
