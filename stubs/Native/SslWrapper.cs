// Stand-in for the native TLS shim of the VPN client (not the real product): the members the proxy
// device calls, in managed code. A tunnel is a TLS connection over TCP to the gateway, with the
// client certificate of the session and the collective's CA; zlib packing is System.IO.Compression.
// shim_get_nat_mode always gives null (no NAT mode is detected).
namespace Shared.Ssl;

using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Debug;
using Shared.Vpn;

public static class SslWrapper
{
    private const byte ZlibCompression = 0x02;
    private static readonly ConcurrentDictionary<uint, SslStream> _tunnels = new();
    private static int _nextTunnel;

    public static void shim_log_device(string message) => Log.Info($"shim: {message}");

    /// <summary>
    /// Opens a TLS tunnel to ip (or host) and port and returns its handle; 0 and the error when it
    /// fails. DTLS and QUIC are carried over TLS as well.
    /// </summary>
    public static uint shim_connect(string name, string host, string ip, int port, int timeoutSeconds, bool verifyServer, bool useDtls, bool useQuic, string p12, string ca, string? spaMode, string? spaName, string? spaKey, string? proxy, string clientVersion, string connectionBrokers, out VpnDriverError error)
    {
        X509Certificate2 clientCertificate;
        X509Certificate2 caCertificate;
        try
        {
            clientCertificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(p12), null);
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            error = new VpnDriverError { VpnErrorCode = VpnErrorCode.BadClientCertificate, Message = e.Message };
            return 0;
        }

        try
        {
            caCertificate = X509Certificate2.CreateFromPem(ca);
        }
        catch (CryptographicException e)
        {
            error = new VpnDriverError { VpnErrorCode = VpnErrorCode.BadCACertificate, Message = e.Message };
            return 0;
        }

        var serverName = string.IsNullOrEmpty(host) ? ip : host;
        var tcp = new TcpClient();
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
            tcp.ConnectAsync(string.IsNullOrEmpty(ip) ? host : ip, port, timeout.Token).AsTask().GetAwaiter().GetResult();
            var stream = new SslStream(tcp.GetStream(), false, (_, certificate, _, errors) =>
                !verifyServer || (certificate != null && IsIssuedBy(new X509Certificate2(certificate), caCertificate) && !errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch)));
            stream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = serverName,
                ClientCertificates = [clientCertificate],
                ApplicationProtocols = [new SslApplicationProtocol($"vpn/{clientVersion}")],
            }, timeout.Token).GetAwaiter().GetResult();
            var tunnel = (uint)Interlocked.Increment(ref _nextTunnel);
            _tunnels[tunnel] = stream;
            error = new VpnDriverError { VpnErrorCode = VpnErrorCode.None };
            return tunnel;
        }
        catch (AuthenticationException e)
        {
            tcp.Dispose();
            error = new VpnDriverError { VpnErrorCode = VpnErrorCode.BadServerCertificate, Message = e.Message };
        }
        catch (Exception e) when (e is IOException or SocketException or OperationCanceledException)
        {
            tcp.Dispose();
            error = new VpnDriverError { VpnErrorCode = VpnErrorCode.GenericError, Message = e.Message };
        }

        return 0;
    }

    public static void shim_disconnect(uint tunnel)
    {
        if (_tunnels.TryRemove(tunnel, out var stream))
        {
            stream.Dispose();
        }
    }

    public static string? shim_get_nat_mode(uint tunnel) => null;

    /// <summary>
    /// Writes the bytes to the tunnel; the count written, or -1.
    /// </summary>
    public static int shim_write(uint tunnel, byte[] data, int length)
    {
        if (!_tunnels.TryGetValue(tunnel, out var stream))
        {
            return -1;
        }

        try
        {
            lock (stream)
            {
                stream.Write(data, 0, length);
                stream.Flush();
            }

            return length;
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            return -1;
        }
    }

    /// <summary>
    /// zlib of the source into the destination at the offset; its length, or -1 when it does not fit.
    /// </summary>
    public static int shim_pack(byte algorithm, byte[] source, int sourceLength, byte[] destination, int destinationOffset, int destinationLength)
    {
        if (algorithm != ZlibCompression)
        {
            return -1;
        }

        using var packed = new MemoryStream();
        using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, true))
        {
            zlib.Write(source, 0, sourceLength);
        }

        if (packed.Length > destinationLength)
        {
            return -1;
        }

        packed.Position = 0;
        return packed.Read(destination, destinationOffset, (int)packed.Length);
    }

    /// <summary>
    /// The zlib data unpacked into the destination; its length, or -1 when it is not zlib or does
    /// not fit.
    /// </summary>
    public static int shim_unpack(byte algorithm, byte[] source, int sourceOffset, int sourceLength, byte[] destination, int destinationLength)
    {
        if (algorithm != ZlibCompression)
        {
            return -1;
        }

        try
        {
            using var zlib = new ZLibStream(new MemoryStream(source, sourceOffset, sourceLength), CompressionMode.Decompress);
            var total = 0;
            int read;
            while (total < destinationLength && (read = zlib.Read(destination, total, destinationLength - total)) > 0)
            {
                total += read;
            }

            return total == destinationLength && zlib.ReadByte() != -1 ? -1 : total;
        }
        catch (InvalidDataException)
        {
            return -1;
        }
    }

    /// <summary>The stream of an open tunnel, for the proxy engine stand-in.</summary>
    internal static Stream? GetTunnelStream(uint tunnel) => _tunnels.GetValueOrDefault(tunnel);

    private static bool IsIssuedBy(X509Certificate2 certificate, X509Certificate2 ca)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(certificate);
    }
}
