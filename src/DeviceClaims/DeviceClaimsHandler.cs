namespace Shared.Client.DeviceClaims;

using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

/// <summary>
/// Holds the device claims token of a session: made after each authentication and scheduled
/// update, sent with authorization requests and to the gateways, dropped on clean-up.
/// </summary>
public class DeviceClaimsHandler : IDeviceClaimsHandler, IDeviceClaimsTokenConsumer
{
    /// <summary>
    /// Raised when the device changed so that its claims, and the entitlements that rest on them,
    /// must be renewed.
    /// </summary>
    public event Action? DeviceClaimsNeedUpdate;

    public event Action<DeviceClaimsToken?>? DeviceClaimsUpdated;

    public DeviceClaimsToken? DeviceClaimsToken { get; private set; }

    public Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, Task<List<DeviceScriptFileContract>>> downloadFunctionAsync)
    {
        foreach (var claim in onDemandClaims)
        {
            Log.Info($"On-demand claim '{claim.Command}' requested; this client collects none.");
        }

        if (deviceScriptChecksums.Count > 0)
        {
            Log.Info($"{deviceScriptChecksums.Count} device script(s) requested; this client runs none.");
        }

        if (DeviceClaimsToken != null)
        {
            return Task.CompletedTask;
        }

        DeviceClaimsToken = new DeviceClaimsToken();
        DeviceClaimsUpdated?.Invoke(DeviceClaimsToken);
        return Task.CompletedTask;
    }

    public void CleanUp()
    {
        DeviceClaimsToken = null;
    }
}
