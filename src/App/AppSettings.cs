namespace Shared.Client.App;

using Shared.Base.Types;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Setup;

/// <summary>
/// The settings the running client works with. The start fills them from the settings manager;
/// StatusProvider writes changes back to it.
/// </summary>
public class AppSettings
{
    public ClientType ClientType { get; init; }

    /// <summary>
    /// The key that protects stored credentials.
    /// </summary>
    public string CryptoKey { get; set; }

    public UpdateClientData UpdateClientData { get; } = new();

    public SwitchingProfileInformation? LastProfileSwitch { get; set; }

    public bool AutoStart { get; set; }

    public bool AutoSaml { get; set; }

    public bool PinCaching { get; set; }

    public bool NoIntroMessage { get; set; }

    /// <summary>
    /// The host a web client's UI is served from.
    /// </summary>
    public string? BrowserHost { get; set; }

    public Setup Setup { get; init; }

    /// <summary>
    /// When a UI last called the service; the session is signed out after the inactivity timeout.
    /// </summary>
    public Time LastUiCall { get; set; } = Time.GetTimeInSecondsSinceStart();
}
