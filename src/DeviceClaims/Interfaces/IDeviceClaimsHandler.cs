/*
 * Holds a session's device claims token, rebuilds it from the requested on-demand claims and
 * script checksums, and drops it on clean-up.
 */
namespace Shared.Client.DeviceClaims.Interfaces;

using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

public interface IDeviceClaimsHandler
{
    DeviceClaimsToken? DeviceClaimsToken { get; }

    Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, Task<List<DeviceScriptFileContract>>> downloadFunctionAsync);

    void CleanUp();
}
