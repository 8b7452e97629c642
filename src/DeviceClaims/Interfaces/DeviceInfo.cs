namespace Shared.Client.DeviceClaims.Interfaces;

/// <summary>
/// What the client tells the controller about this device. A web client's UI gives its own values
/// (<see cref="ISystemInformationProvider.SetWebInformation"/>).
/// </summary>
public class DeviceInfo
{
    public string DeviceId { get; set; }

    public string Hostname { get; set; }

    public string Os { get; set; }

    public string Locale { get; set; }

    public object? Browser { get; set; }
}
