namespace Shared.Ssl;

using Shared.Vpn;

public static class SslWrapper
{
    public static void shim_log_device(string message) => throw new NotImplementedException();

    public static uint shim_connect(string name, string host, string ip, int port, int timeoutSeconds, bool verifyServer, bool useDtls, bool useQuic, string p12, string ca, string? spaMode, string? spaName, string? spaKey, string? proxy, string clientVersion, string connectionBrokers, out VpnDriverError error) => throw new NotImplementedException();

    public static void shim_disconnect(uint tunnel) => throw new NotImplementedException();

    public static string? shim_get_nat_mode(uint tunnel) => throw new NotImplementedException();

    public static int shim_write(uint tunnel, byte[] data, int length) => throw new NotImplementedException();

    public static int shim_pack(byte algorithm, byte[] source, int sourceLength, byte[] destination, int destinationOffset, int destinationLength) => throw new NotImplementedException();

    public static int shim_unpack(byte algorithm, byte[] source, int sourceOffset, int sourceLength, byte[] destination, int destinationLength) => throw new NotImplementedException();
}
