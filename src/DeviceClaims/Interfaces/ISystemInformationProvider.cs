namespace Shared.Client.DeviceClaims.Interfaces;

using System.Net.NetworkInformation;

public interface ISystemInformationProvider
{
    DeviceInfo DeviceInfo { get; }

    Task<IEnumerable<NetworkInterface>> GetFilteredNetworkInterfacesAsync();

    Task<IEnumerable<string>> GetFilteredDnsSuffixesAsync();

    void SetWebInformation(string locale, string os, string deviceId, object browser);
}
