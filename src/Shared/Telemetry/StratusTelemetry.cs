namespace Shared.Telemetry;

public static class StratusTelemetry
{
    public static T RunActivityWithCurrentMetadata<T>(string activityName, Func<T> activity) => throw new NotImplementedException();
}
