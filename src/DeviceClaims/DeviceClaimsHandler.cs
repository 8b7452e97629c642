namespace Shared.Client.DeviceClaims;

using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

public class DeviceClaimsHandler : IDeviceClaimsHandler
{
    public event Action? DeviceClaimsNeedUpdate;

    public DeviceClaimsToken? DeviceClaimsToken { get; set; }

    public Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, Task<List<DeviceScriptFileContract>>> downloadFunctionAsync) => throw new NotImplementedException();

    public void CleanUp() => throw new NotImplementedException();
}
