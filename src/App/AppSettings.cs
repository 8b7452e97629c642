namespace Shared.Client.App;

using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Setup;

public class AppSettings
{
    public ClientType ClientType { get; set; }

    public string CryptoKey { get; set; }

    public UpdateClientData UpdateClientData { get; set; }

    public SwitchingProfileInformation? LastProfileSwitch { get; set; }

    public bool AutoStart { get; set; }

    public bool AutoSaml { get; set; }

    public bool PinCaching { get; set; }

    public bool NoIntroMessage { get; set; }

    public string? BrowserHost { get; set; }

    public Setup Setup { get; set; }
}
