namespace Shared.Client.App.Configuration;

public class TimeoutSettings
{
    public int ConnectingStatusTimeout { get; set; }
}
