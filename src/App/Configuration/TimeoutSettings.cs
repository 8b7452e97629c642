namespace Shared.Client.App.Configuration;

public class TimeoutSettings
{
    /// <summary>
    /// Seconds a signed-in session may show "connecting" before it reports a problem.
    /// </summary>
    public int ConnectingStatusTimeout { get; init; } = 30;
}
