namespace Shared.Client.Logic;

using System.IO.Compression;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Debug;
using Shared.Utility.Json;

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

    /// <summary>
    /// Zips the log files, what the session adds (entitlements) and its apps into a new file in the
    /// folder that holds the log folder (the data folder) and returns its path.
    /// </summary>
    public async Task<string> SaveLogsAsync()
    {
        var package = Directory.CreateTempSubdirectory("client-logs-").FullName;
        try
        {
            if (OnSaveLogsAsync != null)
            {
                var shortcuts = await OnSaveLogsAsync(package).ConfigureAwait(false);
                await File.WriteAllTextAsync(Path.Combine(package, "apps.json"), shortcuts.Apps.ToJson(Serializer.IndentedJson)).ConfigureAwait(false);
            }

            foreach (var logFile in Directory.Exists(_logFolder) ? Directory.GetFiles(_logFolder) : [])
            {
                // The log is still being written, so it is read while shared.
                await using var source = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                await using var target = File.Create(Path.Combine(package, Path.GetFileName(logFile)));
                await source.CopyToAsync(target).ConfigureAwait(false);
            }

            var zipPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_logFolder))!, $"logs-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}.zip");
            ZipFile.CreateFromDirectory(package, zipPath);
            Log.Info($"Logs saved to '{zipPath}'.");
            return zipPath;
        }
        finally
        {
            Directory.Delete(package, true);
        }
    }
}
