// Stand-in for the native proxy engine (sdpproxy) of the VPN client (not the real product): the
// members the proxy device calls, in managed code. It reads the control packets of each gateway's
// tunnel and hands them to the control and close callbacks. Listen hosts and ports, routes, DNS,
// PAC and proxy settings are accepted and dropped; the log, error and PAC callbacks are never
// called. There is no HTTP proxying engine.
namespace Shared.Proxy;

using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Shared.Ssl;

public static class SdpProxyWrapper
{
    public delegate void VpnCtrlCallback(long id, IntPtr buf, int len, IntPtr param);

    public delegate void VpnCloseCallback(long id, IntPtr param);

    public delegate void ProxyLogCallback(string? message, int level);

    public delegate void ProxyErrorCallback(string message, IntPtr param);

    public delegate void ProxyPacCallback(string pacurl);

    private static readonly ConcurrentDictionary<IntPtr, SdpProxy> _proxies = new();
    private static long _nextId;

    public static IntPtr sdp_proxy_new()
    {
        var handle = (IntPtr)Interlocked.Increment(ref _nextId);
        _proxies[handle] = new SdpProxy();
        return handle;
    }

    public static void sdp_proxy_free(IntPtr proxy)
    {
    }

    public static int sdp_proxy_run(IntPtr proxy)
    {
        Get(proxy).Stopped.Wait();
        return 0;
    }

    public static void sdp_proxy_stop(IntPtr proxy) => Get(proxy).Stopped.Set();

    public static void sdp_proxy_reset(IntPtr proxy) => Update(proxy, state => state.Gateways.Clear());

    public static void sdp_proxy_set_listen_host(IntPtr proxy, string host)
    {
    }

    public static void sdp_proxy_set_pac_listen_host(IntPtr proxy, string host)
    {
    }

    public static void sdp_proxy_set_listen_port_range(IntPtr proxy, ushort port, sbyte maxPorts)
    {
    }

    public static void sdp_proxy_set_pac_listen_port_range(IntPtr proxy, ushort port, sbyte maxPorts)
    {
    }

    public static void sdp_proxy_set_logcallback(IntPtr proxy, ProxyLogCallback callback, int level)
    {
    }

    public static void sdp_proxy_set_errorcallback(IntPtr proxy, ProxyErrorCallback callback, IntPtr param)
    {
    }

    public static void sdp_proxy_set_paccallback(IntPtr proxy, ProxyPacCallback callback)
    {
    }

    public static void sdp_proxy_set_current_pac_script(IntPtr proxy, string pacScript)
    {
    }

    public static void sdp_proxy_update_current_pac_script(IntPtr proxy, string pacScript)
    {
    }

    public static void sdp_proxy_set_default_proxy(IntPtr proxy, string hostAndPort)
    {
    }

    public static void sdp_proxy_add_noproxy_regexp(IntPtr proxy, string regexp)
    {
    }

    /// <summary>
    /// Registers the tunnel as a gateway and reads its control packets ([0xfa, subtype, length
    /// (2 bytes, big-endian), payload]) on a thread of its own until the tunnel ends or the gateway
    /// is removed; an end that was not asked for calls the close callback.
    /// </summary>
    public static long sdp_proxy_add_gateway(IntPtr proxy, string name, string ip4, string ip6, uint tunnel, VpnCtrlCallback ctrlCallback, IntPtr ctrlParam, VpnCloseCallback closeCallback, IntPtr closeParam)
    {
        var state = Get(proxy);
        var id = Interlocked.Increment(ref _nextId);
        Update(proxy, s => s.Gateways[id] = name);
        var stream = SslWrapper.GetTunnelStream(tunnel);
        new Thread(() =>
        {
            var header = new byte[4];
            try
            {
                while (stream != null && ReadExactly(stream, header, 0, 4))
                {
                    var packet = new byte[4 + header[2] * 256 + header[3]];
                    header.CopyTo(packet, 0);
                    if (!ReadExactly(stream, packet, 4, packet.Length - 4) || !IsRegistered(state, id))
                    {
                        break;
                    }

                    var buffer = Marshal.AllocHGlobal(packet.Length);
                    try
                    {
                        Marshal.Copy(packet, 0, buffer, packet.Length);
                        ctrlCallback(id, buffer, packet.Length, ctrlParam);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(buffer);
                    }
                }
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException)
            {
            }

            if (IsRegistered(state, id))
            {
                closeCallback(id, closeParam);
            }
        }) { IsBackground = true, Name = $"sdpproxy {name}" }.Start();
        return id;
    }

    public static void sdp_proxy_del_gateway(IntPtr proxy, long gatewayId) => Update(proxy, state => state.Gateways.Remove(gatewayId));

    public static void sdp_proxy_add_route(IntPtr proxy, string address, string prefix, long gatewayId)
    {
    }

    public static void sdp_proxy_del_route(IntPtr proxy, string address, string prefix, long gatewayId)
    {
    }

    public static void sdp_proxy_add_excluded_route(IntPtr proxy, string address, string prefix, long gatewayId)
    {
    }

    public static void sdp_proxy_del_excluded_route(IntPtr proxy, string address, string prefix, long gatewayId)
    {
    }

    public static void sdp_proxy_add_dns_server(IntPtr proxy, string server)
    {
    }

    public static void sdp_proxy_add_dns_search_domain(IntPtr proxy, string domain)
    {
    }

    public static void sdp_proxy_setup_dns_rewriter(IntPtr proxy, string dnsServers, string dnsDomains)
    {
    }

    private static SdpProxy Get(IntPtr proxy) => _proxies.TryGetValue(proxy, out var state) ? state : throw new ObjectDisposedException("sdpproxy");

    private static void Update(IntPtr proxy, Action<SdpProxy> change)
    {
        var state = Get(proxy);
        lock (state)
        {
            change(state);
        }
    }

    private static bool IsRegistered(SdpProxy state, long id)
    {
        lock (state)
        {
            return state.Gateways.ContainsKey(id);
        }
    }

    private static bool ReadExactly(Stream stream, byte[] buffer, int offset, int count)
    {
        while (count > 0)
        {
            var read = stream.Read(buffer, offset, count);
            if (read == 0)
            {
                return false;
            }

            offset += read;
            count -= read;
        }

        return true;
    }

    /// <summary>The gateways registered on one proxy (lock it to read) and its stop signal.</summary>
    public sealed class SdpProxy
    {
        public ManualResetEventSlim Stopped { get; } = new();

        /// <summary>Gateway id to site name.</summary>
        public Dictionary<long, string> Gateways { get; } = new();
    }
}
