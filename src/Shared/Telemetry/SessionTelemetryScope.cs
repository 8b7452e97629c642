namespace Shared.Telemetry;

using Shared.Debug;

/// <summary>
/// The telemetry of one session (local log only); it lives as long as the session.
/// </summary>
public class SessionTelemetryScope : IAsyncDisposable
{
    private readonly string _sessionName;

    public SessionTelemetryScope(string sessionName)
    {
        _sessionName = sessionName;
        Signin = new SigninTelemetryScope(sessionName);
        Log.Debug($"[telemetry] {_sessionName}: session started.");
    }

    public SigninTelemetryScope Signin { get; }

    public ValueTask DisposeAsync()
    {
        Log.Debug($"[telemetry] {_sessionName}: session ended.");
        return ValueTask.CompletedTask;
    }
}
