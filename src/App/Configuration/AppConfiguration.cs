/*
 * Holds the three platform services passed to the constructor (settings manager, secure storage
 * and platform tools) as read-only properties, which cannot be replaced once the object is built.
 */
namespace Shared.Client.App.Configuration;

using Shared.Client.App.Interfaces;

/// <summary>
/// The platform services a session works with.
/// </summary>
public class AppConfiguration
{
    public AppConfiguration(ISettingsManager settingsManager, ISecureStorage secureStorage, IPlatformTools platformTools)
    {
        SettingsManager = settingsManager;
        SecureStorage = secureStorage;
        PlatformTools = platformTools;
    }

    public ISettingsManager SettingsManager { get; }

    public ISecureStorage SecureStorage { get; }

    public IPlatformTools PlatformTools { get; }
}
