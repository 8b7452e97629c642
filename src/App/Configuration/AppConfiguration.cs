namespace Shared.Client.App.Configuration;

using Shared.Client.App.Interfaces;

public class AppConfiguration
{
    public ISettingsManager SettingsManager { get; set; }

    public ISecureStorage SecureStorage { get; set; }

    public IPlatformTools PlatformTools { get; set; }
}
