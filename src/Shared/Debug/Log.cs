/*
 * Filters each message by the process-wide Level, stamps it with local time and an upper-case
 * level name, then writes it under one lock to standard error and, once a path is configured,
 * appends it to that file. Configure swaps path and level under the same lock, so a line already
 * being written finishes before the target changes.
 */
namespace Shared.Debug;

/// <summary>
/// Process-wide log: each line goes to the console and, once <see cref="Configure"/> named one,
/// to a log file. Lines below <see cref="Level"/> are dropped; Dump lines are written only at Trace.
/// </summary>
public static class Log
{
    private static readonly object _lock = new();
    private static string? _filePath;

    public static LogLevel Level { get; private set; } = LogLevel.Info;

    public static bool IsDebugEnabled => Level <= LogLevel.Debug;

    public static void Configure(string? filePath, LogLevel level)
    {
        lock (_lock)
        {
            _filePath = filePath;
            Level = level;
            if (filePath != null)
            {
                // Creates the log file's folder up front, because File.AppendAllText does not
                // create folders; a bare file name resolves to the working directory.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
            }
        }
    }

    public static void Trace(string message) => Write(LogLevel.Trace, message);

    public static void Debug(string message) => Write(LogLevel.Debug, message);

    public static void Info(string message) => Write(LogLevel.Info, message);

    public static void Warn(string message) => Write(LogLevel.Warn, message);

    public static void Error(string message) => Write(LogLevel.Error, message);

    public static void Fatal(string message) => Write(LogLevel.Fatal, message);

    public static void Dump(string message)
    {
        // Dump is the highest enum value, so the level filter in Write always passes it; this
        // check limits it to Trace.
        if (Level == LogLevel.Trace)
        {
            Write(LogLevel.Dump, message);
        }
    }

    public static string CreateCallerLog(this string callerName, string message) => $"[{callerName}] {message}";

    private static void Write(LogLevel level, string message)
    {
        if (level < Level)
        {
            return;
        }

        // The level name is padded to five characters, so INFO and WARN line up with TRACE, DEBUG
        // and ERROR.
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level.ToString().ToUpperInvariant(),-5} {message}";
        lock (_lock)
        {
            // Writing both targets inside the lock keeps lines from different threads from
            // interleaving.
            Console.Error.WriteLine(line);
            if (_filePath != null)
            {
                File.AppendAllText(_filePath, line + Environment.NewLine);
            }
        }
    }
}
