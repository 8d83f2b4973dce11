/*
 * Keeps one VPN site's tunnel through the OpenSSL shim and relays control traffic between that
 * tunnel and a ProxyTunDevice. Connect tries gateways in descending weight, opens the connection,
 * resends cached login tokens and reports status. HandleControlPacket decodes incoming control
 * packets: it answers pings, reports readiness, forwards JSON-RPC text to the device, applies
 * entitlement route lists through UpdateDynamicRoutes, and reassembles fragments by calling
 * itself. SendTo frames outgoing JSON-RPC, caching tokens, compressing and fragmenting as needed.
 * Connect must run first, because the other paths use the _tun and _currentVpnGateway values it
 * sets, and a zero _tunnelCtx makes every write fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

using System.Runtime.Serialization;
using Shared.Utility.Url;

using Shared.Debug;
using Shared.Vpn;
using Shared.Openssl;
using Shared.Client.Spa;
using Shared.Utility.Version;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Text;

namespace Shared.Proxy
{
    /// <summary>
    /// Definition of an evsatix site used by the proxy.
    /// </summary>
    [DataContract]
    public class VpnProxySite
    {
        /// <summary>
        /// Every control packet begins with a 4-byte header: type byte, subtype byte, then a
        /// big-endian 16-bit payload length.
        /// </summary>
        const int CTRL_MSG_HDR_SIZE = 4;
        const int CTRL_COMPRESSION_HDR_SIZE = 1;
        /// <summary>
        /// A fragment payload starts with the inner subtype, the compression byte and a 4-byte
        /// big-endian count of bytes still to come after this fragment.
        /// </summary>
        const int CTRL_FRAGMENT_HDR_SIZE = 6;
        const int TLS_RECORD_SIZE = (16384);     /* 16k https://tools.ietf.org/html/rfc2246 */
        /// <summary>
        /// This is 65535 minus the 6-byte fragment header, so a fragment's length field (data plus
        /// 6) always fits in 16 bits.
        /// </summary>
        const int MAX_FRAGMENT_DATA_LEN = (65529);
        /// <summary>
        /// This is the 4-byte control header plus the largest 16-bit payload, 4 + 65535, and sizes
        /// the reused outgoing fragment buffer.
        /// </summary>
        const int MAX_PACKET_SIZE = (65539);

        /// <summary>
        /// The first header byte of every control packet written or rebuilt here; the subtypes
        /// below go in the second byte.
        /// </summary>
        const byte VpnTypeCtrl = 250;
        const byte VpnSubTypeReady = 0;
        const byte VpnSubTypeStatistics = 1;
        const byte VpnSubTypePing = 2;
        const byte VpnSubTypePong = 3;
        const byte VpnSubTypeRulesInPlace = 4;
        const byte VpnSubTypeRoutes = 5;
        const byte VpnSubTypeIpStates = 6;
        const byte VpnSubTypeJsonRpc = 7;
        const byte VpnSubTypeFragment = 8;
        const byte VpnSubTypeAppHealth = 9;

        /// <summary>
        /// Values for the compression byte that follows the control header; only these two are
        /// accepted when decoding.
        /// </summary>
        const byte Uncompressed = 0;
        const byte ZlibCompression = 2;
        /// <summary>
        /// Family tags in ROUTES entries, each followed by a prefix byte and 4 or 16 address bytes.
        /// </summary>
        const byte IpRouteInet4 = 4;
        const byte IpRouteInet6 = 6;
        /// <summary>
        /// UpdateDynamicRoutes replaces the list object instead of changing it, so a reference
        /// taken earlier keeps the older routes.
        /// </summary>
        public List<string> DynamicRoutes => _dynamicRoutes;

        [DataMember]
        public string Name { get; }

        [DataMember(EmitDefaultValue = false)]
        public string Ip4 { get; }

        [DataMember(EmitDefaultValue = false)]
        public string Ip6 { get; }

        [DataMember]
        public List<string> Routes { get; }

        [DataMember]
        public List<VpnGateway> Gateways { get; }

        [DataMember]
        public List<string> ExcludedRoutes { get; }

        [DataMember]
        public SpaConfigWithMode SpaConfig { get; }

        [DataMember]
        public bool EntitlementBasedRouting { get; }

        [DataMember]
        public long ProxySiteId { get; set; }

        private VpnGateway _currentVpnGateway;
        private string _currentHost;
        private string _currentIP;
        private bool _tunnelRulesReady;
        /// <summary>
        /// IntPtr.Zero means no open tunnel; SendTo checks it before every write and CloseTunnel
        /// clears it.
        /// </summary>
        private IntPtr _tunnelCtx = IntPtr.Zero;
        private int _protocolVersion;

        public IntPtr TunnelContext => _tunnelCtx;

        private ProxyTunDevice _tun;
        /// <summary>
        /// Reassembly state for fragmented control messages; fragmentPacketPos of 0 means no
        /// message is being collected.
        /// </summary>
        private byte[] fragmentPacket;
        private uint fragmentPacketPos = 0;
        private uint fragmentTotalLength = 0;
        private byte fragmentSubtype = 0;
        private byte fragmentCompression = 0;

        private List<string> _dynamicRoutes = new List<string>();
        /// <summary>
        /// Tokens taken from outgoing login or update-tokens calls, sent again after each
        /// successful Connect and cleared by Logout.
        /// </summary>
        string entitlementToken = null;
        string claimsToken = null;
        string untrustedClaimsToken = null;
        int tokenVersion = 0;

        public VpnProxySite(VpnSite site)
        {
            this.Name = site.Name;
            this.Ip4 = site.Ip4;
            this.Ip6 = site.Ip6;
            this.Routes = site.Routes;
            this.Gateways = site.Gateways;
            this.ExcludedRoutes = site.ExcludedRoutes;
            this.SpaConfig = site.SpaConfigWithMode;
            this.EntitlementBasedRouting = site.EntitlementBasedRouting;
            _tunnelRulesReady = false;
        }

        /// <summary>
        /// Returns the host unchanged when it already parses as an IP address, otherwise one
        /// resolved address picked at random; a socket or IO failure is logged and gives an empty
        /// string.
        /// </summary>
        private string Lookup(string host)
        {
            IPAddress addr;
            string result;

            if (IPAddress.TryParse(host, out addr))
            {
                result = host;
            }
            else
            {
                try
                {
                    DNSLookup.Resolve(host, 10, out IPHostEntry ipHostInfo);
                    Random rnd = new Random();
                    result = ipHostInfo.AddressList[rnd.Next(0, ipHostInfo.AddressList.Count())].ToString();
                }
                catch (SocketException e)
                {
                    OpenSslWrapper.shim_log_device($"lookup of {host} failed: {e.Message}");
                    result = "";
                }
                catch (AggregateException ae)
                {
                    // Handle marks only SocketException parts as handled; if any other inner
                    // exception is present, Handle throws a new AggregateException containing
                    // those.
                    ae.Handle(e =>
                    {
                        if (e is SocketException)
                        {
                            OpenSslWrapper.shim_log_device($"lookup of {host} failed: {e.Message}");
                            return true;
                        }
                        return false;
                    });
                    result = "";
                }
                catch (System.IO.IOException e)
                {
                    OpenSslWrapper.shim_log_device($"lookup of {host} failed: {e.Message}");
                    result = "";
                }
            }

            return result;
        }

        /// <summary>
        /// Only login and update-tokens calls change the cache, and each token is replaced only
        /// when the params carry a non-null value for it, so a partial update keeps the others.
        /// Malformed JSON or missing params are logged and ignored.
        /// </summary>
        private void UpdateCachedTokens(string msg)
        {
            try
            {
                dynamic json = JsonConvert.DeserializeObject(msg);
                string method = json["method"];

                Log.Debug($"UpdateCachedTokens: method: {method}");

                if (method != "login" && method != "update-tokens")
                    return;

                dynamic tokens = json["params"];
                entitlementToken = (string)tokens["entitlementToken"] ?? entitlementToken;
                claimsToken = (string)tokens["claimsToken"] ?? claimsToken;
                untrustedClaimsToken = (string)tokens["untrustedClaimsToken"] ?? untrustedClaimsToken;
                if (tokens["version"] != null)
                    tokenVersion = tokens["version"];

                Log.Debug("UpdateCachedTokens: updated");
            }
            catch (Exception e)
            {
                Log.Debug($"UpdateCachedTokens, got exception: {e.ToString()}");
            }
        }

        /// <summary>
        /// Builds a login JSON-RPC call from whatever tokens are cached and sends nothing when none
        /// are. It passes cache=false so the message does not go back through UpdateCachedTokens.
        /// </summary>
        private void ResendCachedTokens()
        {
            Log.Debug("ResendCachedTokens");

            JObject tokens = new JObject();
            if (entitlementToken != null)
            {
                tokens.Add("entitlementToken", entitlementToken);
            }
            if (claimsToken != null)
            {
                tokens.Add("claimsToken", claimsToken);
            }
            if (untrustedClaimsToken != null)
            {
                tokens.Add("untrustedClaimsToken", untrustedClaimsToken);
            } 
            if (tokens.Count > 0)
            {
                // A version of 0 is the reset value, so it is sent only after a real version was
                // cached.
                if (tokenVersion > 0)
                {
                    tokens.Add("version", tokenVersion);
                }
                JObject login = new JObject();
                login.Add("jsonrpc", "2.0");
                login.Add("method", "login");
                login.Add("params", tokens);
                login.Add("id", 13377331);
                SendTo(login.ToString(), false);
            }
        }

        private void ResetCachedTokens()
        {
            entitlementToken = null;
            claimsToken = null;
            untrustedClaimsToken = null;
            tokenVersion = 0;
        }

        /// <summary>
        /// Gateways are tried from highest to lowest weight, and the first one that connects ends
        /// the loop. If none connects, or the list is empty, the site is reported Down with the
        /// last error code, which stays NO_ERROR for an empty list.
        /// </summary>
        public bool Connect(string p12, string ca, ProxyTunDevice tun)
        {
            SslErrorCode result = SslErrorCode.NO_ERROR;

            _tun = tun;

            foreach (VpnGateway gw in Gateways.OrderByDescending(gw => gw.Weight) )
            {
                Log.Info($"Trying to connect with Gateway: {gw.Hostname} - {gw.Ip} - Weight: {gw.Weight} - Site: '{Name}'");

                _currentVpnGateway = gw;
                _currentIP = Lookup(_currentVpnGateway.Hostname);
                // A host name is passed only when the lookup changed the value; a gateway given as
                // an IP literal resolves to itself and gets an empty host. A failed lookup returns
                // "", so the host name is still passed.
                _currentHost = _currentIP != _currentVpnGateway.Hostname ? _currentVpnGateway.Hostname : "";
                Log.Info($"Connecting to {_currentHost}:{_currentVpnGateway.Port} ({_currentIP}) with {_currentVpnGateway.Protocol}.");

                _tunnelCtx = OpenSslWrapper.shim_connect(_currentHost,
                                                         _currentIP,
                                                         _currentVpnGateway.Port,
                                                         30/*timeout*/,
                                                         true,  /* isUDP */
                                                         _currentVpnGateway.Protocol.Equals("dtls"), p12, ca,
                                                         SpaConfig?.Mode.ToLower(),
                                                         SpaConfig?.Name,
                                                         SpaConfig?.Key,
                                                         ApplicationVersion.Current().Version,
                                                         out OpenSslError err
                );

                if (_tunnelCtx == IntPtr.Zero)
                {
                    Log.Info($"Connection to {_currentHost} failed with {err.error_code}.");
                    result = err.error_code;
                }
                else
                {
                    // _tunnelCtx is set before this point, so the token resend below can write;
                    // resending earlier would fail in SendTo.
                    _protocolVersion = OpenSslWrapper.shim_get_protocol_version(_tunnelCtx);

                    // after reconnect, resend cached authentication tokens to gw
                    ResendCachedTokens();

                    // ready to relay connection messages: start by sending "up" status
                    _tun.SetSiteStatus(this.Name, _currentVpnGateway.Id, _currentHost, _currentIP, TunSiteStatus.Connected, SslErrorCode.NO_ERROR, _protocolVersion);
                    return true;
                }
            }

            _tun.SetSiteStatus(this.Name, null, null, null, TunSiteStatus.Down, result, 0);
            Log.Error("Can't connect with any gateway from Site '" + this.Name + "'");
            return false;
        }

        /// <summary>
        /// Only the cache is cleared; the tunnel stays open, but the next Connect has no tokens to
        /// resend.
        /// </summary>
        public void Logout()
        {
            Log.Info("Logout");
            ResetCachedTokens();
        }

        /// <summary>
        /// The Down status and the cleared rules flag happen even without an open tunnel. The
        /// context is zeroed before shim_disconnect, so later SendTo calls see no tunnel instead of
        /// the released handle.
        /// </summary>
        public void CloseTunnel(bool sendStatus = true)
        {
            Log.Info("CloseTunnel");
            if (sendStatus)
            {
                _tun.SetSiteStatus(this.Name, null, null, null, TunSiteStatus.Down, SslErrorCode.NO_ERROR, 0);
            }
            _tunnelRulesReady = false;

            if (_tunnelCtx == IntPtr.Zero)
            {
                return;
            }
            IntPtr ctx = _tunnelCtx;
            _tunnelCtx = IntPtr.Zero;

            OpenSslWrapper.shim_disconnect(ctx);
        }

        static bool IsIP4Routeable(byte[] addr) // Check whether an IPv4 address is globally routeable
        {
            if (addr[0] == 0 || addr[0] == 127 ||                    // RFC 1700
                (addr[0] == 255 && addr[1] == 255 && addr[2] == 255 && addr[3] == 255) || // RFC 919
                ((addr[0] & 0xF0) == 0xE0) ||                           // class D multicast RFC 1112
                (addr[0] == 169 && addr[1] == 254))                      // RFC 3927 link local
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The first test rejects ff00::/8; the second rejects fe80::/10, where byte 1 has its top
        /// two bits set to 10; the third rejects any address starting with 0x20 0x01 or 0x20 0x02.
        /// </summary>
        static bool IsIP6Routeable(byte[] addr) // Check whether an IPv6 address is globally routeable
        {
            if (addr[0] == 255 ||                                   // RFC 4291 section 2.7
                (addr[0] == 254 && (addr[1] & 0xC0) == 0x80) ||     // RFC 4291 link local
                (addr[0] == 32 && (addr[1] == 1 || addr[1] == 2)))  // ORCHID RFC 4843
            {
                return false;
            }

            int i;
            // Counts leading zero bytes: 16 means the all-zero address, and 15 with a last byte of
            // 1 means ::1.
            for (i = 0; i < 16; i++)
                if (addr[i] != 0)
                    break;

            if (i == 16 || (i == 15 && addr[15] == 1))  // loopback and unspecified
                    return false;

            return true;
        }

        /// <summary>
        /// Dispatches on the subtype byte. With checkHeader the 16-bit header length must match
        /// exactly (e.g. len 20 needs bytes 2 and 3 to be 0 and 16); otherwise the length field is
        /// ignored and everything after the header is payload, as reassembled fragments require.
        /// </summary>
        public void HandleControlPacket(byte[] packet, int len, bool checkHeader = false)
        {
            if (len < CTRL_MSG_HDR_SIZE)
                return;

            int sub_len;

            if (checkHeader == true)
            {
                sub_len = packet[2] * 256 + packet[3];
                if (CTRL_MSG_HDR_SIZE + sub_len != len)
                {
                    Log.Info("Invalid control packet.");
                    return;
                }
            }
            else
            {
                sub_len = len - CTRL_MSG_HDR_SIZE;
            }

            switch (packet[1])
            {
                case VpnSubTypeReady:
                    Log.Debug("READY");
                    // Up follows the Connected status that Connect sent, and repeats the gateway
                    // values it stored.
                    _tun.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, TunSiteStatus.Up, SslErrorCode.NO_ERROR, _protocolVersion);
                    break;

                case VpnSubTypeStatistics:
                    break;

                case VpnSubTypePing:
                    Log.Debug("PING");
                    // The caller's buffer is changed in place and echoed back with the same
                    // length, so the pong carries the ping's payload.
                    packet[1] = VpnSubTypePong;
                    OpenSslWrapper.shim_write(_tunnelCtx, packet, len, 0);
                    Log.Debug("sent PONG back");
                    break;

                case VpnSubTypePong:
                    Log.Debug("PONG");
                    break;

                case VpnSubTypeRulesInPlace:
                    Log.Debug("RULES");
                    // The flag is cleared again by CloseTunnel.
                    if (_tunnelRulesReady == false)
                    {
                        //
                        // rules inplace
                        //
                        _tunnelRulesReady = true;
                    }
                    break;

                case VpnSubTypeJsonRpc:
                    Log.Debug("JSONRPC");
                    if (sub_len <= 0)
                    {
                        Log.Debug("Empty JSONRPC Packet.");
                        break;
                    }

                    // The payload starts with the compression byte, and the text follows it at
                    // offset 5.
                    byte compression = packet[CTRL_MSG_HDR_SIZE];
                    Log.Debug("Compression: " + compression);
                    byte[] buf = packet;
                    int pos = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                    sub_len -= CTRL_COMPRESSION_HDR_SIZE;

                    if (compression != Uncompressed)
                    {
                        if (compression != ZlibCompression)
                        {
                            Log.Debug("Unsupported compression type");
                            break;
                        }

                        Log.Debug("got compressed sendto");
                        // The output buffer is 64 times the compressed size (e.g. 200 bytes give
                        // 12800); shim_unpack returns the unpacked length, and a negative value
                        // drops the message.
                        byte[] uncompressbuf = new byte[sub_len * 64];

                        sub_len = OpenSslWrapper.shim_unpack(compression, buf, pos, sub_len,
                                                             uncompressbuf, uncompressbuf.Length);
                        if (sub_len < 0)
                        {
                            Log.Debug("Failed to unpack sendto");
                            break;
                        }
                        buf = uncompressbuf;
                        pos = 0;
                    }

                    // The text is decoded as ASCII and handed to the device under this site's
                    // name.
                    _tun.SendTo(Name, Encoding.ASCII.GetString(buf, pos, sub_len));
                    break;

                case VpnSubTypeRoutes:
                    Log.Debug("ROUTES");
                    if (sub_len <= 0)
                    {
                        Log.Debug("Empty ROUTES Packet.");
                        break;
                    }

                    // Without entitlement-based routing, route lists are read but never parsed or
                    // applied.
                    if (!this.EntitlementBasedRouting)
                        break;

                    byte rcompression = packet[CTRL_MSG_HDR_SIZE];
                    Log.Debug("Compression: " + rcompression);
                    byte[] routebuf = packet;
                    int routepos = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                    int routelen = sub_len - CTRL_COMPRESSION_HDR_SIZE;

                    if (rcompression != Uncompressed)
                    {
                        if (rcompression != ZlibCompression)
                        {
                            Log.Debug("Unsupported compression type");
                            break;
                        }

                        Log.Debug("got compressed routes");
                        byte[] uncompressbuf = new byte[routelen * 64];

                        routelen = OpenSslWrapper.shim_unpack(rcompression, routebuf, routepos, routelen,
                                                             uncompressbuf, uncompressbuf.Length);
                        if (routelen < 0)
                        {
                            Log.Debug("Failed to unpack routes");
                            break;
                        }
                        routebuf = uncompressbuf;
                        routepos = 0;
                    }

                    List<string> routes = new List<string>();
                    int routeend = routepos + routelen;
                    while (routepos < routelen)
                    {
                        if (routepos + 2 > routeend)
                        {
                            Log.Debug("Truncated route entry");
                            break;
                        }
                        uint family = routebuf[routepos];
                        int prefix = routebuf[routepos + 1];
                        routepos += 2;
                        string newroute = null;
                        if ((family == IpRouteInet4 && routepos + 4 > routeend) ||
                            (family == IpRouteInet6 && routepos + 16 > routeend))
                        {
                            Log.Debug("Truncated route entry");
                            break;
                        }
                        if (family == IpRouteInet4 && prefix < 33)
                        {
                            byte[] addr = new byte[4];
                            Array.Copy(routebuf, routepos, addr, 0, 4);
                            // Only calc if we have local routes and admin has selected "Entitlement Based Route" and if the route is routeable
                            if (Ip4 != null && prefix > 0 && IsIP4Routeable(addr))
                            {
                                IPAddress ip = new IPAddress(addr);
                                newroute = ip + "/" + prefix;
                            }
                            routepos += 4;
                        }
                        else if (family == IpRouteInet6 && prefix < 129)
                        {
                            byte[] addr = new byte[16];
                            Array.Copy(routebuf, routepos, addr, 0, 16);
                            if (Ip6 != null && prefix > 0 && IsIP6Routeable(addr))
                            {
                                IPAddress ip = new IPAddress(addr);
                                newroute = ip + "/" + prefix;
                            }
                            routepos += 16;
                        }
                        else
                        {
                            Log.Debug("Got illegal address family");
                            break;
                        }

                        // Duplicate entries in one message are added only once.
                        if (newroute != null && !routes.Exists(x => x.Equals(newroute)))
                        {
                            routes.Add(newroute);
                            Log.Debug("Got dynamic route: " + newroute);
                        }
                    }

                    UpdateDynamicRoutes(routes);
                    break;

                case VpnSubTypeFragment:
                    // At least 6 data bytes are required after the fragment header, so sub_len
                    // must be 12 or more.
                    if (sub_len <= CTRL_FRAGMENT_HDR_SIZE + 5)
                    {
                        Log.Debug("Too short fragment");
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                        break;
                    }

                    // Bytes 6 to 9 count what still follows this fragment; adding this fragment's
                    // own data gives the bytes left in the message.
                    uint fraglen = GetUInt32(packet, 6);
                    uint remaining = (uint)(sub_len - CTRL_FRAGMENT_HDR_SIZE);
                    // Keeps 5 plus the total within int range, so the buffer size and the length
                    // passed on below cannot overflow.
                    if ((ulong)fraglen + remaining > (ulong)(int.MaxValue - 5))
                    {
                        Log.Debug("Invalid fragment length");
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                        break;
                    }
                    // The first fragment fixes the subtype, compression and total. For a
                    // 100000-byte message sent as 65529 and 34471 bytes, it has remaining 65529
                    // and fraglen 34471, giving a total of 100000.
                    if (fragmentPacketPos == 0)
                    {
                        fragmentSubtype = packet[4];
                        fragmentCompression = packet[5];
                        fragmentTotalLength = fraglen + remaining;
                        fragmentPacket = new byte[5 + remaining];
                    }
                    else if (packet[4] != fragmentSubtype || packet[5] != fragmentCompression ||
                        fragmentTotalLength - fragmentPacketPos != fraglen + remaining)
                    {
                        Log.Debug("Out of order fragment");
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                        break;
                    }
                    long needed = 5L + fragmentPacketPos + remaining;
                    if (fragmentPacket.Length < needed)
                    {
                        // The buffer at least doubles, but never grows past 5 plus the total, so
                        // it ends at exactly the message size.
                        long grown = Math.Max(needed, 2L * fragmentPacket.Length);
                        Array.Resize(ref fragmentPacket, (int)Math.Min(grown, 5L + fragmentTotalLength));
                    }
                    Array.Copy(packet, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, fragmentPacket,
                        5 + fragmentPacketPos, remaining);
                    fragmentPacketPos += remaining;
                    if (fragmentPacketPos == fragmentTotalLength)
                    {
                        // Rebuilds a control header in front of the data. The length bytes stay
                        // zero because the recursive call uses checkHeader false, and byte 4 is
                        // the compression byte that the JSON-RPC and ROUTES cases read.
                        fragmentPacket[0] = VpnTypeCtrl;
                        fragmentPacket[1] = fragmentSubtype;
                        fragmentPacket[2] = fragmentPacket[3] = 0;
                        fragmentPacket[4] = fragmentCompression;
                        HandleControlPacket(fragmentPacket, (int)(5 + fragmentTotalLength), checkHeader: false);
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                    }
                    break;

                case VpnSubTypeIpStates:
                    break;

                case VpnSubTypeAppHealth:
                    break;
            }
        }

        /// <summary>
        /// Reads 4 bytes big-endian; for example 00 01 00 00 gives 65536.
        /// </summary>
        private uint GetUInt32(byte[] x, int pos)
        {
            return (uint)x[pos] << 24 | (uint)x[pos + 1] << 16 | (uint)x[pos + 2] << 8 | (uint)x[pos + 3];
        }


        /// <summary>
        /// Diffs the new list against the previous dynamic set. Routes that are gone are removed
        /// from the device, and new ones are added unless they are already in the static Routes;
        /// the new list then becomes the stored set.
        /// </summary>
        private void UpdateDynamicRoutes(List<string> routes)
        {
            foreach (string route in _dynamicRoutes)
            {
                if (!routes.Exists(x => x.Equals(route)))
                {
                    Log.Info("Route " + route + " was removed, removing from SdpProxy");
                    _tun.RemoveSiteRoute(ProxySiteId, route);
                }
            }
            foreach (string route in routes)
            {
                if (!_dynamicRoutes.Exists(x => x.Equals(route)) && !this.Routes.Exists(x => x.Equals(route)))
                {
                    Log.Info("Route " + route + " was added, updating in SdpProxy");
                    _tun.AddSiteRoute(ProxySiteId, route);
                }
            }
            _dynamicRoutes = routes;
        }

        /// <summary>
        /// Payload layout is header, compression byte, text. Only caller-supplied messages are
        /// cached by default; the token resend passes false.
        /// </summary>
        public bool SendTo(string msg, bool cache=true)
        {
            // Store authentication messages in cache for unawares reconnect
            if (cache)
            {
                UpdateCachedTokens(msg);
            }

            byte[] utf8bytes = Encoding.ASCII.GetBytes(msg);
            int len = utf8bytes.Length;
            byte[] packet = new byte[5 + len];
            packet[0] = VpnTypeCtrl;
            packet[1] = VpnSubTypeJsonRpc;
            packet[4] = Uncompressed;

            Buffer.BlockCopy(utf8bytes, 0, packet, 5, len);
            // Messages over 100 bytes are compressed into the same buffer after the compression
            // byte, with room only for the original size; if the result is not positive, the
            // uncompressed copy is sent.
            if (len > 100)
            {
                // Compress it
                int clen = OpenSslWrapper.shim_pack(ZlibCompression, utf8bytes, len, packet, 5, len);
                if (clen > 0) {
                    len = clen;
                    packet[4] = ZlibCompression;
                }
            }
            // The length now also counts the compression byte, matching what the receiver treats
            // as payload.
            len++;
            bool success = false;

            // If packets is too big, let it fail.
            if (len + CTRL_MSG_HDR_SIZE > TLS_RECORD_SIZE && _currentVpnGateway.Protocol.Equals("dtls"))
            {
                Log.Debug($"Packet size too large for DTLS: {len + CTRL_MSG_HDR_SIZE}");
                return false;
            }

            // A length over 65535 cannot go in the 16-bit field, so the data is split into
            // fragments. For example, a length of 70001 drops to 70000 data bytes, sent as 65529
            // bytes with 4471 left, then 4471 with 0 left.
            if (len > 0xffff)
            {
                success = true;
                int pos = 0;
                // Fragments carry the data after the compression byte; the compression tag goes in
                // each fragment header instead.
                len--;
                byte[] fragpacket = new byte[MAX_PACKET_SIZE];
                while (pos < len)
                {
                    fragpacket[0] = VpnTypeCtrl;
                    fragpacket[1] = VpnSubTypeFragment;
                    int seglen = len - pos;
                    if (seglen > MAX_FRAGMENT_DATA_LEN)
                        seglen = MAX_FRAGMENT_DATA_LEN;
                    fragpacket[2] = (byte)((seglen + CTRL_FRAGMENT_HDR_SIZE) / 256);
                    fragpacket[3] = (byte)((seglen + CTRL_FRAGMENT_HDR_SIZE) % 256);
                    fragpacket[4] = VpnSubTypeJsonRpc;
                    fragpacket[5] = ZlibCompression;
                    int left = len - pos - seglen;
                    fragpacket[6] = (byte)((left >> 24) & 0xff);
                    fragpacket[7] = (byte)((left >> 16) & 0xff);
                    fragpacket[8] = (byte)((left >> 8) & 0xff);
                    fragpacket[9] = (byte)(left & 0xff);
                    Array.Copy(packet, 5 + pos, fragpacket, 10, seglen);

                    int count = _tunnelCtx != IntPtr.Zero ?
                        OpenSslWrapper.shim_write(_tunnelCtx, fragpacket, 10 + seglen, 0) : -1;

                    // Each write must report the full fragment size; a short write or a closed
                    // tunnel stops sending and returns false, leaving the fragments already sent.
                    if (count != 10 + seglen)
                    {
                        success = false;
                        break;
                    }
                    pos += seglen;
                }
            }
            else
            {
                // The 16-bit length covers the compression byte plus the data; the write succeeds
                // only if all 4 + len bytes are reported written.
                packet[2] = (byte)(len / 256);
                packet[3] = (byte)(len % 256);
                int count = _tunnelCtx != IntPtr.Zero ? OpenSslWrapper.shim_write(_tunnelCtx, packet, CTRL_MSG_HDR_SIZE + len, 0) : -1;
                success = count == CTRL_MSG_HDR_SIZE + len;
            }
            return success;
        }
    }
}
