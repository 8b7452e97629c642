/*
 * Represents one VPN site on a proxy device. It picks a gateway, resolves its address, opens a
 * native tunnel through SslWrapper and reports site status to the owning ProxyVpnDevice.
 * HandleControlPacket decodes incoming control messages: it answers pings, records readiness,
 * parses dynamic route lists and app-health reports, and forwards JSON-RPC text to the device. It
 * also reassembles fragmented messages and dispatches the result to itself again. SendTo builds
 * outgoing JSON-RPC messages, compressing and fragmenting them as needed. Failure and health data
 * kept on the shared VpnGateway objects drives both PickGateway and CheckAppHealth, and
 * ConnectAsync must set _tunnel before any control traffic can be written.
 */
using System;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Net;
using System.Linq;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Collections.Concurrent;
using Shared.Debug;
using Shared.Vpn;
using Shared.Client.Spa;
using Shared.Ssl;
using Shared.Utility;
using Shared.Utility.Url;
using Shared.Extensions;
using Shared.Utility.Version;

namespace Shared.Proxy
{
	/// <summary>
	/// Serializable site settings copied from a VpnSite, plus runtime tunnel, gateway and
	/// fragment-reassembly state for the connection currently in use.
	/// </summary>
	public class VpnProxySite
	{
        [JsonPropertyName("Name")]
        public string Name { get; set; }
        /// <summary>
        /// Null values are left out of JSON output. Route parsing also depends on this field: IPv4
        /// dynamic routes are accepted only when it is non-null, and Ip6 gates IPv6 routes the same
        /// way.
        /// </summary>
        [JsonPropertyName("Ip4"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string Ip4 { get; set; }
        [JsonPropertyName("Ip6"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string Ip6 { get; set; }
        [JsonPropertyName("Routes")]
        public List<string> Routes { get; set; }
        [JsonPropertyName("Gateways")]
        public List<VpnGateway> Gateways { get; set; }
        [JsonPropertyName("ExcludedRoutes")]
        public List<string> ExcludedRoutes { get; set; }
        [JsonPropertyName("SpaConfigWithMode")]
        public SpaConfigWithMode SpaConfigWithMode { get; set; }
        /// <summary>
        /// Route and excluded-route control messages are ignored unless this is true.
        /// </summary>
        [JsonPropertyName("EntitlementBasedRouting")]
        public bool EntitlementBasedRouting { get; set; }
        [JsonPropertyName("ConnectionBrokers"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string ConnectionBrokers { get; set; }
        /// <summary>
        /// Passed to the device when dynamic routes are added or removed. The constructor sets it
        /// to -1.
        /// </summary>
        [JsonPropertyName("ProxySiteId")]
        public long ProxySiteId { get; set; }

        /// <summary>
        /// Owning device that receives status changes, route updates, JSON-RPC text and reconnect
        /// requests.
        /// </summary>
        private ProxyVpnDevice _vpn;
        /// <summary>
        /// Native tunnel handle from SslWrapper.shim_connect. Zero means no open tunnel, and
        /// CloseTunnel resets it to zero.
        /// </summary>
        private uint _tunnel = 0;
        /// <summary>
        /// Gateway chosen by the last ConnectAsync. App-health reports are written into it, and
        /// CheckAppHealth compares the other gateways against it.
        /// </summary>
        private VpnGateway _currentVpnGateway;
        /// <summary>
        /// Gateway hostname passed to the tunnel. It is empty when the configured hostname is
        /// already an IP literal.
        /// </summary>
        private string _currentHost;
        private string _currentIP;
        private string _natMode;
        private const string _debugName = "VPN Proxy Site";
        /// <summary>
        /// Set when a RulesInPlace message arrives and cleared by CloseTunnel.
        /// </summary>
        private bool _tunnelRulesReady;
        /// <summary>
        /// Reassembly buffer for fragmented control messages. It is sized as a 4-byte header, one
        /// compression byte and the full body, and it lives across calls until the last fragment
        /// arrives or an error resets it.
        /// </summary>
        private byte[] _fragmentPacket;
        private uint _fragmentPacketPos;
        private uint _fragmentTotalLength;
        private byte _fragmentSubtype;
        private byte _fragmentCompression;

        public List<string> DynamicRoutes { get { return _dynamicRoutes; } }
        public List<string> DynamicExcludedRoutes { get { return _dynamicExcludedRoutes; } }
        public uint Tunnel { get { return _tunnel; } }

        // Control channel
        const int CTRL_MSG_HDR_SIZE = 4;
        /// <summary>
        /// Every control message starts with a 4-byte header: type, subtype, then a 16-bit
        /// big-endian payload length. JSON-RPC and route payloads then begin with this one
        /// compression byte.
        /// </summary>
        const int CTRL_COMPRESSION_HDR_SIZE = 1;
        /// <summary>
        /// The fragment header occupies payload bytes 4..9: the inner subtype, the compression
        /// byte, and a 32-bit big-endian count of bytes still to come after this fragment.
        /// </summary>
        const int CTRL_FRAGMENT_HDR_SIZE = 6;
        /// <summary>
        /// 2^14 bytes, the largest TLS plaintext record. SendTo drops larger messages when the
        /// gateway protocol is DTLS.
        /// </summary>
        const int TLS_RECORD_SIZE = 16384;
        /// <summary>
        /// 65535 minus the 6-byte fragment header, so a fragment's 16-bit length field (data + 6)
        /// never exceeds 65535.
        /// </summary>
        const int MAX_FRAGMENT_DATA_LEN = 65529;
        /// <summary>
        /// 10 header bytes plus MAX_FRAGMENT_DATA_LEN: the size of the buffer SendTo reuses for
        /// each fragment.
        /// </summary>
        const int MAX_PACKET_SIZE = 65539;

        // Control Packets
        const byte VpnTypeCtrl = 0xfa;
        /// <summary>
        /// Subtype values are read from byte 1, after VpnTypeCtrl in byte 0.
        /// </summary>
        const byte VpnSubTypeReady = 0x00;
        const byte VpnSubTypeStatistics = 0x01;
        const byte VpnSubTypePing = 0x02;
        const byte VpnSubTypePong = 0x03;
        const byte VpnSubTypeRulesInPlace = 0x04;
        const byte VpnSubTypeRoutes = 0x05;
        const byte VpnSubTypeIpStates = 0x06;
        const byte VpnSubTypeJsonRpc = 0x07;
        const byte VpnSubTypeFragment = 0x08;
        const byte VpnSubTypeAppHealth = 0x09;
        const byte VpnSubTypeExcludedRoutes = 0x0a;

        // Compression algorithms
        const byte Uncompressed = 0x00;
        /// <summary>
        /// Only these two compression values are accepted. Any other value makes the JSON-RPC and
        /// route handlers drop the message.
        /// </summary>
        const byte ZlibCompression = 0x02;

        // Route info AF types
        const byte IpRouteInet4 = 4;
        /// <summary>
        /// Address-family byte that starts each route record: 4 is followed by 4 address bytes, 6
        /// by 16.
        /// </summary>
        const byte IpRouteInet6 = 6;

        /// <summary>
        /// Each list is replaced wholesale by UpdateDynamicRoutes, so the public getters return the
        /// most recently received list object.
        /// </summary>
        private List<string> _dynamicRoutes = new List<string>();    // Dynamic routes sent from gateway
        private List<string> _dynamicExcludedRoutes = new List<string>(); // Dynamic excluded routes sent from gateway

        /// <summary>
        /// The Routes and Gateways lists are the same objects the VpnSite holds, so gateway health
        /// state written here is visible through the site as well.
        /// </summary>
        public VpnProxySite(VpnSite site, ProxyVpnDevice vpn)
		{
			_vpn = vpn;
			Name = site.Name;
			Ip4 = site.Ip4;
        	Ip6 = site.Ip6;
        	Routes = site.Routes;
        	Gateways = site.Gateways;
            // Defaults to an empty list so later code can use ExcludedRoutes without a null check.
            ExcludedRoutes = site.ExcludedRoutes ?? new List<string>();
        	SpaConfigWithMode = site.SpaConfigWithMode;
            EntitlementBasedRouting = site.EntitlementBasedRouting;
        	ConnectionBrokers = site.ConnectionBrokers;
            // Starts at -1. It is a public property, so code outside this class can set the real
            // id.
            ProxySiteId = -1;
		}

        /// <summary>
        /// Returns null for a null host and the host itself when it is already an IP literal.
        /// Otherwise it returns one resolved address, or an empty string when resolution fails with
        /// a socket or IO error.
        /// </summary>
        async Task<string> LookUpAsync(string host)
        {
            string ip = null;
            if (host == null) return null;

			IPAddress parsed;
			if (IPAddress.TryParse(host, out parsed))
			{
				return host;
			}
            try
            {
                // The 10 is passed through to DNSLookup.ResolveAsync unchanged.
                IPHostEntry ipHostInfo = await Shared.Utility.Url.DNSLookup.ResolveAsync(host, 10).ConfigureAwait(false);
                var random = new Random();
                // Choosing a random entry from the address list spreads connections across every
                // address the name resolves to.
                ip = ipHostInfo.AddressList[random.Next(0, ipHostInfo.AddressList.Length)].ToString();
            }
            catch (SocketException e)
            {
                SslWrapper.shim_log_device(("lookup of " + host + " failed: " + e.Message));
            }
            catch (AggregateException ae)
            {
                // Only SocketException inner exceptions are logged and absorbed. If any other
                // inner exception is present, Handle throws a new AggregateException containing
                // it.
                ae.Handle((e) =>
                {
                    if (e is SocketException)
                    {
                        SslWrapper.shim_log_device(("lookup of " + host + " failed: " + e.Message));
                        return true;
                    }
                    return false;
                });
            }
            catch (System.IO.IOException e)
            {
                SslWrapper.shim_log_device(("lookup of " + host + " failed: " + e.Message));
            }
            // Callers can tell a failed lookup (empty string) apart from a null host (null).
            return (ip == null) ? "" : ip;
        }

        /// <summary>
        /// Returns null only when Gateways is null or has no usable entry. Otherwise it prefers a
        /// weighted random choice among gateways that have not failed in the last 30 seconds and
        /// have the fewest unhealthy apps.
        /// </summary>
        VpnGateway PickGateway()
        {
            if (Gateways == null)
                return null;
            VpnGateway curr = null;
            // Nullable Min skips null entries and yields null for an empty list. With a null
            // minimum every <= comparison below is false, so no gateway can win the weighted pass.
            uint? minUnhealthy = Gateways.Min(gw => gw?.AppsUnhealthy);
            // Weighted Random
            int weightedTotal = 0;
            foreach (VpnGateway gw in Gateways)
            {
                if (gw != null)
                {
                    // True when DeadAt is at least 30 s in the past. A gateway that never failed
                    // has DeadAt at DateTime.MinValue, so it also counts as usable here.
                    var dead = DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30;
                    if (dead && gw.AppsUnhealthy <= minUnhealthy)
                    {
                        weightedTotal += gw.Weight;
                    }
                }
            }
            if (weightedTotal > 0)
            {
                // Prefer gateways with healthy or no applications
                int weightedRandom = new Random().Next(0, weightedTotal);
                weightedTotal = 0;
                // Second pass walks the same eligible set. With weights 1 and 3 the total is 4; a
                // random value of 0 selects the first gateway (1 > 0), and values 1..3 select the
                // second (4 > r). Each gateway is picked in proportion to its weight.
                foreach (VpnGateway gw in Gateways)
                {
                    if (gw != null)
                    {
                        var dead = DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30;
                        if (dead && gw.AppsUnhealthy <= minUnhealthy)
                        {
                            weightedTotal += gw.Weight;
                            if (weightedTotal > weightedRandom)
                            {
                                curr = gw;
                                break;
                            }
                        }
                    }
                }
            }
            // Reached when every gateway failed in the last 30 s or the eligible weights summed to
            // zero.
            if (curr == null)
            {
                // Use first gateway with no record of being down
                foreach (VpnGateway gw in Gateways)
                {
                    if (gw?.DeadAt == DateTime.MinValue)
                    {
                        curr = gw;
                        break;
                    }
                }
                // No gateways without record of being down, pick last resort
                if (curr == null)
                {
                    // Pick gateway with no application degradation, or the one that has failed the longest
                    if (minUnhealthy == 0)
                    {
                        // Picks the gateway with the oldest DeadAt, that is, the one whose last
                        // failure is furthest in the past. A null entry never replaces a non-null
                        // best, because the lifted > comparison against null is false.
                        curr = Gateways.Aggregate((VpnGateway)null, (best, next) => 
                        {
                            return (best == null || best.DeadAt > next?.DeadAt) ? next : best;
                        },
                        best => best);
                    }
                    else
                    {
                        // Some app degradation exists everywhere, so this picks the gateway
                        // reporting the fewest unhealthy apps.
                        curr = Gateways.Aggregate((VpnGateway)null, (best, next) => 
                        {
                            return (best == null || best.AppsUnhealthy > next?.AppsUnhealthy) ? next : best;
                        },
                        best => best);
                    }
                }
            }
            return curr;
        }

		/// <summary>
		/// Connects through the gateway from PickGateway and reports Connected or Down to the
		/// device. It returns the driver's error code, where VpnErrorCode.None means success, and a
		/// null pick returns GenericError.
		/// </summary>
		public async Task<VpnErrorCode> ConnectAsync(string p12, string ca)
		{
            _currentVpnGateway = PickGateway();
            if (_currentVpnGateway == null)
            {
                _vpn.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, VpnErrorCode.GenericError);
                return VpnErrorCode.GenericError;
            }

            // The chosen gateway starts clean: old health data and failure time are cleared, so
            // any report or failure from this attempt replaces them.
            _currentVpnGateway.AppsTotal = 0;
            _currentVpnGateway.AppsUnhealthy = 0;
            _currentVpnGateway.AppsHealthTime = DateTime.MinValue;
            _currentVpnGateway.DeadAt = DateTime.MinValue;

            VpnDriverError error;
            _currentIP = await LookUpAsync(_currentVpnGateway.Hostname).ConfigureAwait(false);
            // When the hostname is an IP literal, the lookup returns it unchanged and no separate
            // host name is sent. When the lookup fails, _currentIP is empty and the hostname is
            // still passed.
            _currentHost = (_currentIP != _currentVpnGateway.Hostname) ? _currentVpnGateway.Hostname : "";
            Log.Info(_debugName.CreateCallerLog($"Connecting to Site '{Name}' using {_currentHost}:{_currentVpnGateway.Port} ({_currentIP}) with {_currentVpnGateway.Protocol}."));

            _natMode = null;
            // The DTLS and QUIC flags come from case-sensitive matches of Protocol, and a null
            // Protocol selects neither. SPA settings are optional, so null-propagated values are
            // passed when SpaConfigWithMode is missing.
            _tunnel = SslWrapper.shim_connect(Name,
              _currentHost,
              _currentIP,
              _currentVpnGateway.Port,
              30,
              true,
              _currentVpnGateway.Protocol?.Equals("dtls") ?? false,
              _currentVpnGateway.Protocol?.Equals("quic") ?? false,
              p12,
              ca,
              SpaConfigWithMode?.Mode?.ToLower(),
              SpaConfigWithMode?.Name,
              SpaConfigWithMode?.Key,
              null,
              ApplicationVersion.Current().Version,
              ConnectionBrokers,
              out error);

            // A zero handle or any driver error counts as failure.
            if (_tunnel == 0 || error.VpnErrorCode != VpnErrorCode.None)
            {
                // Stamping DeadAt keeps PickGateway from choosing this gateway in its weighted
                // pass for the next 30 s.
                _currentVpnGateway.DeadAt = DateTime.Now;
                _natMode = null;
                _vpn.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, error.VpnErrorCode);
                Log.Info(_debugName.CreateCallerLog($"Connection to {_currentHost} ({_currentIP}) failed: {error.ToLogString()}"));
                // The driver can return a handle together with an error. That handle is closed
                // here so _tunnel never points at a half-open connection.
                if (_tunnel != 0)
                {
                    SslWrapper.shim_disconnect(_tunnel);
                    _tunnel = 0;
                }
            }
            else
            {
                // Connected is reported first, and the site is only marked Up when the gateway
                // later sends a Ready control message.
                _natMode = SslWrapper.shim_get_nat_mode(_tunnel);
                _vpn.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Connected, VpnErrorCode.None, _natMode);
                Log.Info(_debugName.CreateCallerLog($"Connection opened with {_currentHost} ({_currentIP})"));
            }

            return error.VpnErrorCode;
        }

        /// <summary>
        /// Takes a 16-byte address. It rejects multicast (ff..), link-local fe80::/10, 2001:/2002:
        /// prefixes, the all-zero address and ::1.
        /// </summary>
        static bool IsIP6Routeable(byte[] addr)
        {
            if (addr[0] == 0xff)		// Multicast
                return false;
            if ((addr[0] == 0xfe && (addr[1]&0xc0) == 0x80)		// Link local
              || (addr[0] == 0x20 && (addr[1] == 0x01 || addr[1] == 0x02)))	// Anycast
                return false;
            int i;
            // The loop stops at the first non-zero byte. i == 16 means all bytes are zero (::),
            // and i == 15 with a last byte of 1 means ::1.
            for (i = 0; i < 16; i++)
                if (addr[i] != 0)
                    break;
            if (i == 0x10		// :: Default route
              || (i == 15 && addr[15] == 1))	// ::1 localhost
                return false;
            return true;
        }

        static bool IsIP4Routeable(byte[] addr)
        {
            // Disregard default route, broadcast, multicast and apipa
            if (addr[0] == 0x00
              || addr[0] == 0x7f
              || (addr[0] == 0xff && addr[1] == 0xff && addr[2] == 0xff && addr[3] == 0xff)
              || (addr[0] & 0xf0) == 0xe0
              || (addr[0] == 0xa9 && addr[1] == 0xfe))
                return false;
            return true;
        }

		/// <summary>
		/// Dispatches a control message on its subtype in byte 1. Messages shorter than the 4-byte
		/// header are ignored. The fragment case calls this method again with the reassembled
		/// message and checkHeader false.
		/// </summary>
		public void HandleControlPacket(byte[] packet, int len, bool checkHeader = false)
        {
            int subtype, payloadLen;
            if (len < CTRL_MSG_HDR_SIZE)
                return;

            // When checkHeader is set, the big-endian length in bytes 2..3 must match exactly. For
            // example, a length of 0x0005 requires len to be 9.
            if (checkHeader)
            {
                int datalen;
                datalen = packet[2]*256 + packet[3];
                if ((CTRL_MSG_HDR_SIZE+datalen) != len)
                {
                    Log.Info(_debugName.CreateCallerLog("Invalid control packet."));
                    return;
                }
                payloadLen = datalen;
            }
            else
                payloadLen = len - CTRL_MSG_HDR_SIZE;

            subtype = packet[1];
            switch (subtype)
            {
                case VpnSubTypeReady:
                    Log.Debug(_debugName.CreateCallerLog("READY"));
                    // Ready is what moves the site from Connected to Up. The gateway fields are
                    // null-propagated in case no gateway was chosen.
                    _vpn.SetSiteStatus(Name, _currentVpnGateway?.Id, _currentHost, _currentIP, VpnSiteStatus.Up, VpnErrorCode.None, _natMode);
                    break;
                case VpnSubTypeStatistics:
                    // Not supported
                    break;
                case VpnSubTypePing:
                    Log.Debug(_debugName.CreateCallerLog("PING"));
                    // The incoming buffer is reused with only the subtype changed, so the Pong
                    // echoes the Ping's length and payload.
                    packet[1] = VpnSubTypePong;
                    SslWrapper.shim_write(_tunnel, packet, len);
                    Log.Debug(_debugName.CreateCallerLog("Sent PONG back"));
                    break;
                case VpnSubTypePong:
                    Log.Debug(_debugName.CreateCallerLog("PONG"));
                    break;
                case VpnSubTypeRulesInPlace:
                    Log.Debug(_debugName.CreateCallerLog("RULES"));
                    if (!_tunnelRulesReady)
                    {
                        _tunnelRulesReady = true;
                    }
                    break;
                case VpnSubTypeRoutes:
                case VpnSubTypeExcludedRoutes:
                    {
                        Log.Debug(_debugName.CreateCallerLog("ROUTES"));
                        // When entitlement routing is off, route messages are logged and otherwise
                        // ignored, so the dynamic lists stay unchanged.
                        if (!EntitlementBasedRouting) break;

                        // An empty payload is treated as uncompressed with no data, which yields
                        // an empty route list and removes every dynamic route of that kind.
                        byte compressionAlgo = (payloadLen > 0) ? packet[4] : Uncompressed;
                        Log.Debug(_debugName.CreateCallerLog($"Compression '{compressionAlgo}'"));
                        var payload = packet;
                        int payloadPos = 5;
                        payloadLen  = (payloadLen > 0) ? payloadLen - 1 : 0;

                        switch (compressionAlgo)
                        {
                            case Uncompressed:
                                break;
                            case ZlibCompression:
                                Log.Debug(_debugName.CreateCallerLog("Got compressed routes"));
                                // Output space is 64 times the compressed size, capped at
                                // Array.MaxLength. A negative return from shim_unpack is treated
                                // as failure.
                                byte[] decomp = new byte[(int)Math.Min((long)payloadLen*64, Array.MaxLength)];
                                payloadLen = SslWrapper.shim_unpack(compressionAlgo, payload, payloadPos, payloadLen, decomp, decomp.Length);
                                if (payloadLen < 0)
                                {
                                    Log.Debug(_debugName.CreateCallerLog("Failed to unpack routes"));
                                    return;
                                }
                                payload = decomp;
                                payloadPos = 0;
                                break;
                            default:
                                Log.Debug(_debugName.CreateCallerLog("Unsupported compression type"));
                                return;
                        }

                        // Unpack routes into string array
                        var newroutes = new List<string>();
                        int limit = payloadPos + payloadLen;
                        while (payloadPos < limit)
                        {
                            if (payloadPos+2 > limit)
                            {
                                Log.Debug(_debugName.CreateCallerLog($"Short route data in ROUTES message, {payloadPos}/{limit}"));
                                break;
                            }

                            byte af = payload[payloadPos];
                            int cidr = payload[payloadPos+1];
                            payloadPos += 2;

                            string newroute = null;
                            // A prefix length above 32 for IPv4, or above 128 for IPv6, falls
                            // through to the illegal-family branch and ends parsing.
                            if (af == IpRouteInet4 && cidr < 33)
                            {
                                if (payloadPos+4 > limit)
                                {
                                    Log.Debug(_debugName.CreateCallerLog($"Short IPv4 route data in ROUTES message, {payloadPos}/{limit}"));
                                    break;
                                }

                                byte[] addr = new byte[4];
                                Array.Copy(payload, payloadPos, addr, 0, 4);

                                // The record is consumed even when skipped: a site without Ip4, a
                                // /0 prefix or a non-routable address produces no route, but
                                // parsing continues.
                                if (Ip4 != null && cidr > 0 && IsIP4Routeable(addr))
                                {
                                    newroute = new IPAddress(addr)?.ToString() + "/" + cidr.ToString();
                                }

                                payloadPos += 4;
                            }
                            else if (af == IpRouteInet6 && cidr < 129)
                            {
                                if (payloadPos + 16 > limit)
                                {
                                    Log.Debug(_debugName.CreateCallerLog($"Short IPv6 route data in ROUTES message, {payloadPos}/{limit}"));
                                    break;
                                }

                                byte[] addr = new byte[16];
                                Array.Copy(payload, payloadPos, addr, 0, 16);

                                if (Ip6 != null && cidr > 0 && IsIP6Routeable(addr))
                                {
                                    newroute = new IPAddress(addr)?.ToString() + "/" + cidr.ToString();
                                }
                                payloadPos += 16;
                            }
                            else
                            {
                                // Parsing stops at the first unknown family or truncated record.
                                // Routes decoded before that point are still passed to
                                // UpdateDynamicRoutes.
                                Log.Debug(_debugName.CreateCallerLog("Got illegal address family"));
                                break;
                            }

                            // Identical address/prefix strings are kept only once.
                            if (newroute != null && !newroutes.Exists(x => x.Equals(newroute)))
                            {
                                newroutes.Add(newroute);
                                Log.Debug("Got dynamic route: " + newroute);
                            }
                        }

                        // Update dynamic routes
                        UpdateDynamicRoutes(newroutes, packet[1] == VpnSubTypeExcludedRoutes);
                    }
                    break;
                case VpnSubTypeIpStates:
                    // Not supported
                    break;
                case VpnSubTypeJsonRpc:
                    {
                        Log.Debug(_debugName.CreateCallerLog("JSONRPC"));
                        // At least the compression byte and one data byte are required.
                        if (payloadLen < 2)
                        {
                            Log.Debug(_debugName.CreateCallerLog("Empty JSONRPC Packet."));
                            break;
                        }
                        byte compressionAlgo = packet[4];
                        Log.Debug(_debugName.CreateCallerLog($"Compression '{compressionAlgo}'"));
                        var payload = packet;
                        int payloadPos = 5;
                        // Drops the compression byte from the count, leaving the text length.
                        payloadLen--;
                        switch (compressionAlgo)
                        {
                            case Uncompressed:
                                break;
                            case ZlibCompression:
                                Log.Debug(_debugName.CreateCallerLog("Got compressed SendTo"));
                                byte[] decomp = new byte[(int)Math.Min((long)payloadLen*64, Array.MaxLength)];
                                payloadLen = SslWrapper.shim_unpack(compressionAlgo, payload, payloadPos, payloadLen, decomp, decomp.Length);
                                if (payloadLen < 0)
                                {
                                    Log.Debug(_debugName.CreateCallerLog("Failed to unpack SendTo"));
                                    return;
                                }
                                payload = decomp;
                                payloadPos = 0;
                                break;
                            default:
                                Log.Debug(_debugName.CreateCallerLog("Unsupported compression type"));
                                return;
                        }

                        // The decoded text is forwarded with the site name. The uncompressed path
                        // reads it straight from offset 5 of the incoming buffer.
                        _vpn.SendTo(Name, Encoding.UTF8.GetString(payload, payloadPos, payloadLen));
                    }
                    break;
                case VpnSubTypeFragment:
                    // A fragment whose payload is 11 bytes or shorter is rejected, and any partial
                    // reassembly is discarded.
                    if (payloadLen <= (CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE))
                    {
                        Log.Debug(_debugName.CreateCallerLog("Too short fragment"));
                        _fragmentPacketPos = 0;
                        _fragmentPacket = null;
                        break;
                    }

                    // Big-endian count of bytes still to come after this fragment. Data starts at
                    // offset 10.
                    uint fragmentLen = GetUInt32(packet, 6);
                    int currentLen = len - CTRL_MSG_HDR_SIZE - CTRL_FRAGMENT_HDR_SIZE;
                    // The first fragment sets the total size. For example, 65529 bytes with 34471
                    // still to come gives a total of 100000.
                    if (_fragmentPacketPos == 0)
                    {
                        long totalLength = (long)fragmentLen + currentLen;
                        // The limit leaves room for the 5-byte header and compression prefix
                        // inside the buffer.
                        if (totalLength > Array.MaxLength - (CTRL_MSG_HDR_SIZE + 1))
                        {
                            Log.Debug(_debugName.CreateCallerLog("Too large fragment"));
                            _fragmentPacket = null;
                            break;
                        }
                        _fragmentSubtype = packet[4];
                        _fragmentCompression = packet[5];
                        _fragmentTotalLength = (uint)totalLength;
                        // Room for a 4-byte header, the compression byte and the body, so the
                        // result can be dispatched again like a normal message.
                        _fragmentPacket = new byte[CTRL_MSG_HDR_SIZE + 1 + (int)_fragmentTotalLength];
                    }
                    else if (packet[4] != _fragmentSubtype
                        || packet[5] != _fragmentCompression
                        || _fragmentTotalLength - _fragmentPacketPos != fragmentLen + currentLen)
                    {
                        // Later fragments must repeat the first fragment's subtype and
                        // compression, and their remaining count plus their own length must equal
                        // the space still free. In the example above, 100000 - 65529 = 34471 must
                        // equal 0 + 34471.
                        Log.Debug(_debugName.CreateCallerLog("Out of order fragment"));
                        _fragmentPacketPos = 0;
                        _fragmentPacket = null;
                        break;
                    }
                    // If there is no buffer, for example after an oversized first fragment, this
                    // fragment is dropped and the position is reset.
                    var fragPkt = _fragmentPacket;
                    if (fragPkt == null)
                    {
                        Log.Info("Fragment packet buffer is unexpectedly null; resetting fragment state.");
                        _fragmentPacketPos = 0;
                        break;
                    }
                    // The data is copied after the 5-byte prefix, at the current fill position.
                    Array.Copy(packet, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, fragPkt, CTRL_MSG_HDR_SIZE + 1 + _fragmentPacketPos, currentLen);
                    _fragmentPacketPos += (uint)currentLen;
                    if (_fragmentPacketPos == _fragmentTotalLength)
                    {
                        // The length bytes are set to zero because the message is dispatched with
                        // checkHeader false, so its size comes from len instead.
                        fragPkt[0] = VpnTypeCtrl;
                        fragPkt[1] = _fragmentSubtype;
                        fragPkt[2] = fragPkt[3] = 0;
                        fragPkt[4] = _fragmentCompression;
                        // Passing 5 + total gives the inner handler a payloadLen of 1 + total: the
                        // compression byte plus the body.
                        HandleControlPacket(fragPkt, CTRL_MSG_HDR_SIZE + 1 + (int)_fragmentTotalLength, false);
                        _fragmentPacketPos = 0;
                        _fragmentPacket = null;
                    }
                    break;
                case VpnSubTypeAppHealth:
                    // Health reports are acted on only when the site has more than one gateway.
                    // With a single gateway they are ignored.
                    if ((Gateways?.Count ?? 0) > 1)
                    {
                        // The payload must be exactly 9 bytes: a compression byte, then the
                        // big-endian total app count and unhealthy app count at offsets 5 and 9.
                        if (payloadLen == (CTRL_COMPRESSION_HDR_SIZE + sizeof(UInt32) + sizeof(UInt32)))
                        {
                            if (_currentVpnGateway != null)
                            {
                                _currentVpnGateway.AppsTotal = GetUInt32(packet, 5);
                                _currentVpnGateway.AppsUnhealthy = GetUInt32(packet, 5 + 4);
                                _currentVpnGateway.AppsHealthTime = DateTime.Now;
                                Log.Info(_debugName.CreateCallerLog($"[{_currentVpnGateway.Id}] Got AppHealth {_currentVpnGateway.AppsUnhealthy}/{_currentVpnGateway.AppsTotal}"));
                            }
                            // If another gateway now looks healthier, the device is asked to
                            // reconnect this site.
                            if (!CheckAppHealth())
                            {
                                _vpn.ReconnectSite(this);
                            }
                        }
                        else
                        {
                            Log.Warn(_debugName.CreateCallerLog("Bad apphealth message"));
                        }
                    }
                    break;
            }
		}

        /// <summary>
        /// Returns false when some other gateway that has not failed in the last 120 s reports
        /// fewer unhealthy apps than the current one. Health data older than 600 s is cleared
        /// first, so stale reports do not count.
        /// </summary>
        public bool CheckAppHealth()
        {
            var now = DateTime.Now;
            foreach (var gwy in Gateways ?? new List<VpnGateway>())
            {
                // DateTime.MinValue marks a gateway with no report, so the reset also returns the
                // counters to zero, which later compares as fully healthy.
                if (gwy != null && gwy.AppsHealthTime > DateTime.MinValue && now.Subtract(gwy.AppsHealthTime).TotalSeconds > 600)
                {
                    Log.Info(_debugName.CreateCallerLog($"Reset AppHealth for gateway with id '{gwy.Id}'"));
                    gwy.AppsTotal = 0;
                    gwy.AppsUnhealthy = 0;
                    gwy.AppsHealthTime = DateTime.MinValue;
                }
            }
            foreach (var gwy in Gateways ?? new List<VpnGateway>())
            {
                // The strict < means the current gateway never triggers on itself. With no current
                // gateway, the comparison against null is false and the method returns true. For
                // example, current 3 unhealthy and another gateway with 0 that never failed gives
                // false.
                if (gwy != null && now.Subtract(gwy.DeadAt).TotalSeconds > 120 && gwy.AppsUnhealthy < _currentVpnGateway?.AppsUnhealthy)
                {
                    Log.Warn(_debugName.CreateCallerLog("Unhealthy gateway detected"));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads four bytes as a big-endian unsigned value. For example, 00 00 01 02 gives 258.
        /// </summary>
        uint GetUInt32(byte[] x, int pos)
        {
            return (uint)x[pos]<<24 | (uint)x[pos+1]<<16 | (uint)x[pos+2]<<8 | (uint)x[pos+3];
        }

        /// <summary>
        /// Compares the new list with the stored included or excluded list. It tells the device
        /// about each removal and addition, then stores the new list.
        /// </summary>
        void UpdateDynamicRoutes(List<string> routes, bool excluded)
        {
            var oldRoutes = excluded ? _dynamicExcludedRoutes : _dynamicRoutes;
            // Check if any old routes need to be removed
            foreach (var route in oldRoutes)
            {
                // Each old route missing from the new list is removed on the device, whether or
                // not it was added there earlier.
                if (!routes.Exists(x => x.Equals(route)))
                {
                    Log.Debug(_debugName.CreateCallerLog($"Route '{route}' was removed, removing from SdpProxy"));
                    if (excluded)
                    {
                        _vpn.RemoveSiteExcludedRoute(ProxySiteId, route);
                    }
                    else
                    {
                        _vpn.RemoveSiteRoute(ProxySiteId, route);
                    }
                }
            }
            // Check if any new routes need to be added
            foreach (var route in routes)
            {
                // A route is added only if it is new and not already in the static Routes list.
                // When Routes is null, nothing is added. Excluded routes are also checked against
                // Routes.
                if (!oldRoutes.Exists(x => x.Equals(route)) && Routes != null && !Routes.Exists(x => x.Equals(route)))
                {
                    Log.Debug(_debugName.CreateCallerLog($"Route '{route}' was added, updating in SdpProxy"));
                    if (excluded)
                    {
                        _vpn.AddSiteExcludedRoute(ProxySiteId, route);
                    }
                    else
                    {
                        _vpn.AddSiteRoute(ProxySiteId, route);
                    }
                }
            }
            // Assign new dynamic routes
            if (excluded)
            {
                // The caller's list object itself is stored, and it becomes the old list for the
                // next comparison.
                _dynamicExcludedRoutes = routes;
            }
            else
            {
                _dynamicRoutes = routes;
            }
        }

        /// <summary>
        /// Sends a JSON-RPC message and returns true only when every byte is written. Messages
        /// larger than the 16-bit length field are split into fragment messages.
        /// </summary>
        public bool SendTo(string msg)
        {
            var msg_data = Encoding.UTF8.GetBytes(msg);
            var payloadLen = msg_data.Length;
            // Layout: 4-byte header, compression byte, then the UTF-8 body at offset 5.
            var data = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + payloadLen];
            data[0] = VpnTypeCtrl;
            data[1] = VpnSubTypeJsonRpc;
            data[4] = Uncompressed;
            Buffer.BlockCopy(msg_data, 0, data, 5, payloadLen);
            // Compression is tried only for bodies over 100 bytes. The output limit is the
            // original size, so compressed data is used only when shim_pack returns a positive
            // length.
            if (payloadLen > 100)
            {
                int compLen = SslWrapper.shim_pack(ZlibCompression, msg_data, payloadLen, data, CTRL_MSG_HDR_SIZE+CTRL_COMPRESSION_HDR_SIZE, payloadLen);
                if (compLen > 0)
                {
                    payloadLen = compLen;
                    data[4] = ZlibCompression;
                }
            }
            // Counts the compression byte, so payloadLen now matches the header's length field.
            payloadLen++;
            // Over DTLS the whole message must fit in one 16384-byte record. A larger message is
            // dropped and reported as failure, while other protocols carry on.
            if ((payloadLen+CTRL_MSG_HDR_SIZE) > TLS_RECORD_SIZE)
            {
                // Pkt too big to preserve datagram semantics if we are DTLS, drop and live with this.
                var gwy = _currentVpnGateway;
                if (gwy != null && gwy.Protocol == "dtls")
                {
                    Log.Debug(_debugName.CreateCallerLog($"Packet size too large for DTLS: {payloadLen+CTRL_MSG_HDR_SIZE}"));
                    return false;
                }
            }
            // The payload no longer fits the 16-bit length field, so it is fragmented. For
            // example, a 70000-byte body goes out as 65529 bytes with 4471 remaining, then 4471
            // bytes with 0 remaining.
            if (payloadLen > 65535)
            {
                bool ok = true;
                int pos = 0;
                // Back to the body length only. Each fragment carries the compression byte in its
                // own header instead.
                payloadLen--;
                // One buffer is reused for every fragment, since each write finishes before the
                // next fragment is built.
                var frag = new byte[MAX_PACKET_SIZE];
                while (pos < payloadLen)
                {
                    frag[0] = VpnTypeCtrl;
                    frag[1] = VpnSubTypeFragment;
                    int fragPayloadLen = payloadLen - pos;
                    if (fragPayloadLen > MAX_FRAGMENT_DATA_LEN)
                        fragPayloadLen = MAX_FRAGMENT_DATA_LEN;
                    // Length field = fragment data + 6-byte fragment header, at most 65535.
                    frag[2] = (byte)((fragPayloadLen+CTRL_FRAGMENT_HDR_SIZE) >> 8);
                    frag[3] = (byte)((fragPayloadLen+CTRL_FRAGMENT_HDR_SIZE) & 0xff);
                    frag[4] = VpnSubTypeJsonRpc;
                    frag[5] = data[4];
                    // The remaining count is what lets the receiver size its buffer from the first
                    // fragment and check the order of later ones.
                    int left = payloadLen - pos - fragPayloadLen;
                    frag[6] = (byte)((left >> 24) & 0xff);
                    frag[7] = (byte)((left >> 16) & 0xff);
                    frag[8] = (byte)((left >> 8) & 0xff);
                    frag[9] = (byte)((left >> 0) & 0xff);
                    Array.Copy(data, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + pos, frag, 10, fragPayloadLen);
                    // Stops at the first write that does not accept the whole fragment, and the
                    // method then returns false.
                    if (SslWrapper.shim_write(_tunnel, frag, 10+fragPayloadLen) != (10+fragPayloadLen))
                    {
                        ok = false;
                        break;
                    }
                    pos += fragPayloadLen;
                }
                return ok;
            }
            // Writes the length in big-endian order, then sends header and payload as one write.
            data[2] = (byte)(payloadLen >> 8);
            data[3] = (byte)(payloadLen & 0xff);
            return SslWrapper.shim_write(_tunnel, data, CTRL_MSG_HDR_SIZE+payloadLen) == (CTRL_MSG_HDR_SIZE+payloadLen);
        }

        /// <summary>
        /// Only logs when a tunnel is open. It neither writes to nor closes the tunnel.
        /// </summary>
        public void Logout()
        {
            if (_tunnel != 0)
            {
                Log.Info(_debugName.CreateCallerLog("Logging out from Site '" + Name + "'"));
            }
        }

        // sendStatus - Specify false if the Vpn state should not be changed, true if it should be. Default value is true.
        public void CloseTunnel(bool sendStatus = true)
        {
            if (sendStatus)
            {
                _natMode = null;
                _vpn.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, VpnErrorCode.None);
            }
            // The rules flag is cleared even when there is no tunnel to close.
            _tunnelRulesReady = false;
            if (_tunnel == 0)
                return;
            Log.Info(_debugName.CreateCallerLog("Closing VpnTunnel from Site '" + Name + "'"));
            // _tunnel is zeroed before the disconnect call, so other members stop treating the old
            // handle as open.
            var tempTunnel = _tunnel;
            _tunnel = 0;
            SslWrapper.shim_disconnect(tempTunnel);
            _natMode = null;
        }
	}
}
