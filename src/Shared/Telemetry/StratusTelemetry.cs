namespace Shared.Telemetry;

using System.Diagnostics;
using Shared.Debug;

/// <summary>
/// Runs a named activity and records its duration in the local log.
/// </summary>
public static class StratusTelemetry
{
    public static T RunActivityWithCurrentMetadata<T>(string activityName, Func<T> activity)
    {
        var stopwatch = Stopwatch.StartNew();
        var result = activity();
        Log.Debug($"[telemetry] {activityName} took {stopwatch.Elapsed.TotalSeconds:0.###}s.");
        return result;
    }
}
