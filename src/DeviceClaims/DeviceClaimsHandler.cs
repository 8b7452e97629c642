namespace Shared.Client.DeviceClaims;

using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

/// <summary>
/// Holds the device claims token of a session: made after each authentication and scheduled
/// update from the claims the controller asks for, sent with authorization requests and to the
/// gateways, dropped on clean-up. Device scripts are never run here: the controller's scripts only
/// reach this handler when the Verified DNS Names check passed.
/// </summary>
public class DeviceClaimsHandler : IDeviceClaimsHandler, IDeviceClaimsTokenConsumer
{
    private readonly ISystemInformationProvider? _systemInformationProvider;

    public DeviceClaimsHandler(ISystemInformationProvider? systemInformationProvider = null)
    {
        _systemInformationProvider = systemInformationProvider;
    }

    /// <summary>
    /// Raised when the device changed so that its claims, and the entitlements that rest on them,
    /// must be renewed.
    /// </summary>
    public event Action? DeviceClaimsNeedUpdate
    {
        add => _systemInformationProvider?.DeviceInfoChanged += value;
        remove => _systemInformationProvider?.DeviceInfoChanged -= value;
    }

    public event Action<DeviceClaimsToken?>? DeviceClaimsUpdated;

    public DeviceClaimsToken? DeviceClaimsToken { get; private set; }

    /// <summary>
    /// Answers each on-demand claim whose command names a property of this device (os, hostname,
    /// deviceId, locale); a new token is announced only when the claims changed.
    /// </summary>
    public Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, Task<List<DeviceScriptFileContract>>> downloadFunctionAsync)
    {
        var device = _systemInformationProvider?.DeviceInfo;
        var claims = new Dictionary<string, object?>();
        foreach (var command in onDemandClaims.Select(claim => claim.Command).Distinct())
        {
            object? value = command switch
            {
                "os" => device?.Os,
                "hostname" => device?.Hostname,
                "deviceId" => device?.DeviceId,
                "locale" => device?.Locale,
                _ => null
            };
            if (value == null)
            {
                Log.Info($"On-demand claim '{command}' cannot be answered by this device.");
                continue;
            }

            claims[command] = value;
        }

        if (deviceScriptChecksums.Count > 0)
        {
            Log.Info($"{deviceScriptChecksums.Count} device script(s) requested; this client runs none.");
        }

        if (DeviceClaimsToken != null && DeviceClaimsToken.Claims.Count == claims.Count
            && claims.All(claim => Equals(DeviceClaimsToken.Claims.GetValueOrDefault(claim.Key), claim.Value)))
        {
            return Task.CompletedTask;
        }

        DeviceClaimsToken = new DeviceClaimsToken { Claims = claims };
        DeviceClaimsUpdated?.Invoke(DeviceClaimsToken);
        return Task.CompletedTask;
    }

    public void CleanUp()
    {
        DeviceClaimsToken = null;
    }
}
