/*
 * Watches the device's network state on a schedule. InitializeAsync records the starting set of
 * usable adapter addresses and subscribes to OS address changes. Each ProcessAsync call, when its
 * timer is due, rescans the adapters to raise OnIpAddressChange. It then compares the DNS suffixes
 * against the trusted suffix from the authorization data to raise suspend or resume. An OS address
 * change calls ResetTimer to reschedule the check, and the _suspended flag records whether this
 * class itself caused the suspension.
 */
using System.Net.NetworkInformation;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public class DeviceNetworkLogic(
    ITokenProvider tokenProvider,
    SiteStatusProvider siteStatusProvider,
    ISystemInformationProvider systemInformationProvider) : IDeviceNetworkLogic
{
    private const int NetworkCheckFrequency = 30; // seconds

    private readonly SiteStatusProvider _siteStatusProvider = siteStatusProvider;

    private readonly ISystemInformationProvider _systemInformationProvider = systemInformationProvider;
    private readonly ITokenProvider _tokenProvider = tokenProvider;

    /// <summary>
    /// Throttles checks to one per NetworkCheckFrequency seconds; it is created in the Due state.
    /// </summary>
    private readonly RetryTimer _checkDeviceNetworkRetryTimer = new RetryTimer(NetworkCheckFrequency, RetryTimer.TimerState.Due);

    /// <summary>
    /// Created in InitializeAsync; it stays null if InitializeAsync never ran, which Dispose
    /// tolerates through the null-conditional call.
    /// </summary>
    private NetworkChangeSubscription? _networkChangeSubscription;
    private bool _suspended;
    /// <summary>
    /// Last accepted set of (lowercased adapter description, address text) pairs. It is null until
    /// InitializeAsync runs, and while it is null ProcessAsync never raises OnIpAddressChange.
    /// </summary>
    private HashSet<(string, string)>? _adapterIps;
    /// <summary>
    /// Static, so all instances share it: it holds the last DNS-check error text so that a repeat
    /// of the same message is logged at Debug instead of Warn.
    /// </summary>
    private static string? _loggedErrorMessage;

    public event Func<Task>? OnSuspendAsync;
    public event Resume? OnResume;
    public event IpAddressChange? OnIpAddressChange;

    public async Task InitializeAsync()
    {
        Log.Debug("Getting initial network info.");
        // If the scan throws, this becomes an empty set, so the first non-empty scan in
        // ProcessAsync will differ from it and raise OnIpAddressChange.
        _adapterIps = await GetValidAdapterIpsAsync().ConfigureAwait(false);
        Log.Info("Initial network: " + string.Join(", ", _adapterIps));

        _networkChangeSubscription = new NetworkChangeSubscription(ResetTimer);
    }

    /// <summary>
    /// Returns each usable unicast address of every adapter whose status is Up, paired with the
    /// adapter's lowercased description; any exception during the scan yields an empty set instead
    /// of propagating.
    /// </summary>
    private async Task<HashSet<(string Description, string Ip)>> GetValidAdapterIpsAsync()
    {
        try
        {
            var res = new HashSet<(string Description, string Ip)>();
            var adapters = await _systemInformationProvider.GetFilteredNetworkInterfacesAsync().ConfigureAwait(false);
            foreach (var adapter in adapters)
            {
                Log.Debug("Checking adapter " + adapter.Name + ".");
                var description = adapter.Description.ToLower();
                if (adapter.OperationalStatus != OperationalStatus.Up)
                {
                    Log.Debug("Adapter " + adapter.Name + " is ignored.");
                    continue;
                }

                foreach (var unicastAddress in adapter.GetIPProperties().UnicastAddresses)
                {
                    Log.Debug($"Processing address {unicastAddress.Address} for adapter {adapter.Name}.");
                    var bytes = unicastAddress.Address.GetAddressBytes();
                    string asString = unicastAddress.Address.ToString();

                    if (unicastAddress.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        // Ignore unspecified, localhost, link-local and broadcast.
                        if (asString.StartsWith("0.") || asString.StartsWith("127.") || asString.StartsWith("169.254.") || asString == "255.255.255.255")
                        {
                            continue;
                        }

                        // Ignore multicast. 224.0.0.0 - 239.255.255.255.
                        if ((bytes[0] & 0xf0) == 0xe0)
                        {
                            continue;
                        }
                    }
                    else if (unicastAddress.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                    {
                        // Ignore unspecified, localhost, link-local and 2001:: addresses.
                        if (bytes.All(x => x == 0) || asString == "::1" || (bytes[0] == 0xfe && (bytes[1] & 0xc0) == 0x80) || asString.StartsWith("2001::"))
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // Address families other than IPv4 and IPv6 are skipped.
                        continue;
                    }

                    // The set compares description and text together, so the same address on two
                    // adapters with different descriptions gives two entries.
                    res.Add((description, asString));
                }
            }
            return res;
        }
        catch (Exception e)
        {
            Log.Warn($"GetValidAdapterIps exception: {e}");
        }
        return [];
    }

    public async Task ProcessAsync(Time currentTime)
    {
        // Check if we should return early due to suspended state.
        if (_siteStatusProvider.Suspended && !_suspended)
        {
            return;
        }

        // Sanity check for not hammering WMI.
        if (!_checkDeviceNetworkRetryTimer.IsDue(currentTime))
        {
            return;
        }

        // Started before the scan, so a network change during it still brings the next check forward.
        _checkDeviceNetworkRetryTimer.Start(currentTime);
        var validAdapterIps = await GetValidAdapterIpsAsync().ConfigureAwait(false);
        // An empty scan is never accepted as a change, so a failed or momentarily empty scan keeps
        // the old set; SetEquals ignores order, so only added or removed pairs count.
        if (validAdapterIps.Any() && _adapterIps != null && !_adapterIps.SetEquals(validAdapterIps))
        {
            Log.Info($"Device IP address has changed.\nBefore: {string.Join(", ", _adapterIps)}\n" +
                     $"After: {string.Join(", ", validAdapterIps)}");
            _adapterIps = validAdapterIps;
            OnIpAddressChange?.Invoke();
        }

        // Verify suspend state.
        string? trustedDns = _tokenProvider.AuthorizationData?.TrustedNetworkCheckDnsSuffix;
        Log.Debug($"Checking trusted DNS Suffix '{trustedDns}'.");
        // Matches are logged only while not suspended, so repeated checks on a trusted network
        // stay quiet.
        bool logWhatYouFind = !_suspended;
        if (await IsDnsSuffixPresentAsync(trustedDns, logWhatYouFind).ConfigureAwait(false))
        {
            // Already suspended, so the suspend event is not raised again.
            if (_suspended)
            {
                return;
            }
            Log.Info("Running on a trusted network. Suspending.");

            await AsyncEvent.InvokeAsync(OnSuspendAsync).ConfigureAwait(false);
            // Set only after all suspend handlers have been awaited.
            _suspended = true;
        }
        else if (_suspended)
        {
            Log.Info("Running on an untrusted network. Resuming.");
            OnResume?.Invoke();
            _suspended = false;
        }
    }

    /// <summary>
    /// Any failure while reading the suffixes counts as untrusted and returns false, which resumes
    /// if currently suspended.
    /// </summary>
    private async Task<bool> IsDnsSuffixPresentAsync(string? trustedDnsSuffix, bool logWhatYouFind)
    {
        try
        {
            return (await _systemInformationProvider.GetFilteredDnsSuffixesAsync().ConfigureAwait(false))
                .ContainsMatchingDnsSuffix(trustedDnsSuffix, logWhatYouFind);
        }
        catch (Exception e)
        {
            string message =
                "Error when trying to check if DnsSuffix is set to verify if running in a trusted network. " +
                e.Message;
            if (message != _loggedErrorMessage)
            {
                _loggedErrorMessage = message;
                Log.Warn(message);
            }
            else
            {
                Log.Debug(message);
            }
        }
        return false;
    }

    /// <summary>
    /// Invoked through the address-change subscription; it only reschedules, and the actual rescan
    /// happens on the next due ProcessAsync.
    /// </summary>
    private void ResetTimer()
    {
        _checkDeviceNetworkRetryTimer.ResetToDefault();
        _checkDeviceNetworkRetryTimer.ExtendInterval(3.0);
    }

    public void Dispose()
    {
        _networkChangeSubscription?.Dispose();
    }
}
