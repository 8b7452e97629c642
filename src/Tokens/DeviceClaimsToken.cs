namespace Shared.Client.Tokens;

/// <summary>
/// The claims this device makes about itself, sent to the controller as an untrusted token.
/// </summary>
public class DeviceClaimsToken
{
    public Dictionary<string, object?> Claims { get; init; } = new();

    public override string ToString() => string.Join(", ", Claims.Keys);
}
