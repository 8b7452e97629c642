/*
 * Maps the controller-defined client settings onto three nullable booleans for the UI; a null
 * settings object gives null for all three.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The client settings the controller decides. Null means the controller leaves the setting to
/// the user.
/// </summary>
public class UiControllerSettingsContract
{
    [JsonPropertyName("keepMeSignedIn")]
    public bool? KeepMeSignedIn { get; set; }

    [JsonPropertyName("samlAutoSignIn")]
    public bool? SamlAutoSignIn { get; set; }

    [JsonPropertyName("autoStart")]
    public bool? AutoStart { get; set; }

    public static UiControllerSettingsContract FromControllerSettings(ControllerDefinedClientSettings? clientSettings) => new()
    {
        KeepMeSignedIn = FromToggle(clientSettings?.KeepMeSignedIn),
        SamlAutoSignIn = FromToggle(clientSettings?.SamlAutoSignIn),
        AutoStart = FromToggle(clientSettings?.AutoStart)
    };

    /// <summary>
    /// Enabled maps to true and Disabled to false; a null toggle, or any other value, maps to null.
    /// </summary>
    private static bool? FromToggle(Toggle? toggle) => toggle switch
    {
        Toggle.Enabled => true,
        Toggle.Disabled => false,
        _ => null
    };
}
