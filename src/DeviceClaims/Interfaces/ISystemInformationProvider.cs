namespace Shared.Client.DeviceClaims.Interfaces;

using System.Net.NetworkInformation;

public interface ISystemInformationProvider
{
    DeviceInfo DeviceInfo { get; }

    /// <summary>
    /// Raised when the UI gives another locale, OS or device id.
    /// </summary>
    event Action? DeviceInfoChanged;

    Task<IEnumerable<NetworkInterface>> GetFilteredNetworkInterfacesAsync();

    Task<IEnumerable<string>> GetFilteredDnsSuffixesAsync();

    void SetWebInformation(string locale, string os, string deviceId, object browser);
}
