namespace Shared.Debug;

public static class Log
{
    public static bool IsDebugEnabled { get; }

    public static LogLevel Level { get; }

    public static void Trace(string message) => throw new NotImplementedException();

    public static void Debug(string message) => throw new NotImplementedException();

    public static void Info(string message) => throw new NotImplementedException();

    public static void Warn(string message) => throw new NotImplementedException();

    public static void Error(string message) => throw new NotImplementedException();

    public static void Fatal(string message) => throw new NotImplementedException();

    public static void Dump(string message) => throw new NotImplementedException();

    public static string CreateCallerLog(this string callerName, string message) => throw new NotImplementedException();
}
