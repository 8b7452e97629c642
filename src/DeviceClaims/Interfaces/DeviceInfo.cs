namespace Shared.Client.DeviceClaims.Interfaces;

public class DeviceInfo
{
}
