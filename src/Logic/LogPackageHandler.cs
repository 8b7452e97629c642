namespace Shared.Client.Logic;

using Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// Packs the client's logs (from the log folder) into one file for the UI or a gateway.
/// </summary>
public class LogPackageHandler
{
    private readonly string _logFolder;

    public LogPackageHandler(string logFolder)
    {
        _logFolder = logFolder;
    }

    /// <summary>
    /// Asked for the current session's shortcuts while a package is made; the argument is the
    /// temporary folder the session may write extra information into.
    /// </summary>
    public event Func<string, Task<AppShortcutStore>>? OnSaveLogsAsync;

    public Task<string> SaveLogsAsync() => throw new NotImplementedException();
}
