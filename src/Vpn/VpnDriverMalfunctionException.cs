namespace Shared.Client.Vpn;

public class VpnDriverMalfunctionException : Exception
{
}
