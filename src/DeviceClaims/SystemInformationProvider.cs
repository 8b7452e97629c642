/*
 * Builds the device description once from the machine name, the OS description, the current
 * culture and the given id. It lists the network interfaces that are up and are neither loopback
 * nor tunnel, and gathers their distinct non-empty DNS suffixes. A web client's UI can later
 * overwrite the locale, OS, id and browser.
 */
namespace Shared.Client.DeviceClaims;

using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Shared.Client.DeviceClaims.Interfaces;

/// <summary>
/// Reads the device and its network from the machine. Only interfaces that are up and are not
/// loopback or tunnel interfaces count.
/// </summary>
public class SystemInformationProvider : ISystemInformationProvider
{
    public SystemInformationProvider(string deviceId)
    {
        DeviceInfo = new DeviceInfo
        {
            DeviceId = deviceId,
            Hostname = Environment.MachineName,
            Os = RuntimeInformation.OSDescription,
            Locale = CultureInfo.CurrentCulture.Name
        };
    }

    public DeviceInfo DeviceInfo { get; }

    public event Action? DeviceInfoChanged;

    /// <summary>
    /// The filter runs at each call, and its result is copied into a list.
    /// </summary>
    public Task<IEnumerable<NetworkInterface>> GetFilteredNetworkInterfacesAsync() =>
        Task.FromResult<IEnumerable<NetworkInterface>>(NetworkInterface.GetAllNetworkInterfaces()
            .Where(networkInterface => networkInterface.OperationalStatus == OperationalStatus.Up
                && networkInterface.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .ToList());

    public async Task<IEnumerable<string>> GetFilteredDnsSuffixesAsync() =>
        (await GetFilteredNetworkInterfacesAsync().ConfigureAwait(false))
        .Select(networkInterface => networkInterface.GetIPProperties().DnsSuffix)
        .Where(suffix => !string.IsNullOrEmpty(suffix))
        .Distinct()
        .ToList();

    public void SetWebInformation(string locale, string os, string deviceId, object browser)
    {
        // The browser is left out of the comparison, so a call that only changes the browser
        // stores it without raising DeviceInfoChanged.
        var changed = (DeviceInfo.Locale, DeviceInfo.Os, DeviceInfo.DeviceId) != (locale, os, deviceId);
        DeviceInfo.Locale = locale;
        DeviceInfo.Os = os;
        DeviceInfo.DeviceId = deviceId;
        DeviceInfo.Browser = browser;
        if (changed)
        {
            DeviceInfoChanged?.Invoke();
        }
    }
}
