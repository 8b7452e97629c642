namespace Shared.Telemetry;

public class SessionTelemetryScope : IAsyncDisposable
{
    public SigninTelemetryScope Signin { get; set; }

    public ValueTask DisposeAsync() => throw new NotImplementedException();
}
