/*
 * An error code with an optional message; it logs as "Code: message" or the code alone.
 */
namespace Shared.Vpn;

public struct VpnDriverError
{
    public VpnErrorCode VpnErrorCode { get; set; }

    public string? Message { get; set; }

    public string ToLogString() => Message == null ? VpnErrorCode.ToString() : $"{VpnErrorCode}: {Message}";
}
