// Stand-in for the tunnel driver: its line-JSON link to the client core (see Program.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Spa;
using Shared.Openssl;
using Shared.Proxy;
using Shared.Vpn;

namespace Stubs.TunDriver
{
    /// <summary>
    /// The driver channel, one JSON object a line with a "type". Client to driver: hello{apiVersion},
    /// config{config:SiteConfig}, disconnect-gateways{gateways:[DisconnectedGateway]}, reinitialize,
    /// logout. Driver to client: hello{apiVersion} (then status and settings), status{sites:{name:
    /// SiteStatus}} (every site, on every change), settings{settings:LiveTunServiceContract}
    /// (connected while a config is applied, routes = the gateways' dynamic routes),
    /// error{message,fatal}. As the sites' ProxyTunDevice it turns their reports into these lines.
    /// </summary>
    internal sealed class Driver : ProxyTunDevice
    {
        private readonly int _apiVersion;
        private readonly object _lock = new object();
        private readonly Dictionary<string, StreamWriter> _siteChannels = new Dictionary<string, StreamWriter>();
        private readonly Dictionary<string, SiteTunnel> _sites = new Dictionary<string, SiteTunnel>();
        private readonly Dictionary<string, JObject> _statuses = new Dictionary<string, JObject>();
        private readonly Dictionary<long, HashSet<string>> _routes = new Dictionary<long, HashSet<string>>();
        private StreamWriter _tun;
        private bool _configured;
        private long _lastSiteId;

        public Driver(int apiVersion)
        {
            _apiVersion = apiVersion;
        }

        public void Serve(TcpClient client)
        {
            using var stream = client.GetStream();
            var reader = new StreamReader(stream, new UTF8Encoding(false));
            var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\r\n" };
            string site = null;
            try
            {
                var channel = (string)JObject.Parse(reader.ReadLine() ?? "{}")["channel"];
                if (channel == null)
                {
                    return;
                }
                site = channel == "tun" ? null : channel.Split('/')[0];
                Console.WriteLine($"channel {channel} opened");
                lock (_lock)
                {
                    if (site == null)
                        _tun = writer;
                    else
                        _siteChannels[site] = writer;
                }
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0)
                        continue;
                    if (site == null)
                        OnMessage(JObject.Parse(line));
                    else
                        Relay(site, line);
                }
            }
            catch (Exception e) when (e is IOException || e is JsonException)
            {
                Console.WriteLine($"channel {site ?? "tun"} failed: {e.Message}");
            }
            finally
            {
                lock (_lock)
                {
                    if (site == null && _tun == writer)
                        _tun = null;
                    else if (site != null && _siteChannels.GetValueOrDefault(site) == writer)
                        _siteChannels.Remove(site);
                }
                client.Dispose();
            }
        }

        private void OnMessage(JObject message)
        {
            var type = (string)message["type"];
            Console.WriteLine($"tun: {type}");
            switch (type)
            {
                case "hello":
                    Send(_tun, new JObject { ["type"] = "hello", ["apiVersion"] = _apiVersion });
                    SendStatus();
                    SendSettings();
                    break;
                case "config":
                    try
                    {
                        Configure(message["config"] as JObject ?? throw new JsonException("no config"));
                    }
                    catch (Exception e) when (e is JsonException || e is ArgumentException || e is UriFormatException || e is InvalidCastException)
                    {
                        Send(_tun, new JObject { ["type"] = "error", ["message"] = $"Unusable site configuration: {e.Message}", ["fatal"] = true });
                    }
                    break;
                case "disconnect-gateways":
                    foreach (var gateway in message["gateways"]?.ToObject<List<DisconnectedGateway>>() ?? new List<DisconnectedGateway>())
                    {
                        SiteTunnel tunnel;
                        lock (_lock)
                        {
                            tunnel = _sites.GetValueOrDefault(gateway.SiteId ?? "");
                            if ((string)_statuses.GetValueOrDefault(gateway.SiteId ?? "")?["gatewayId"] != gateway.GatewayId)
                                tunnel = null;
                        }
                        tunnel?.Proxy.CloseTunnel();
                    }
                    break;
                case "reinitialize":
                    lock (_lock)
                    {
                        foreach (var tunnel in _sites.Values)
                            tunnel.Reinitialize();
                    }
                    break;
                case "logout":
                    lock (_lock)
                    {
                        foreach (var tunnel in _sites.Values)
                            tunnel.Stop();
                        _sites.Clear();
                        _statuses.Clear();
                        _routes.Clear();
                        _configured = false;
                    }
                    SendStatus();
                    SendSettings();
                    break;
                default:
                    Send(_tun, new JObject { ["type"] = "error", ["message"] = $"Unknown message type '{type}'", ["fatal"] = false });
                    break;
            }
        }

        /// <summary>
        /// Starts a tunnel for each new or changed site and stops those that are gone.
        /// </summary>
        private void Configure(JObject json)
        {
            var config = json.ToObject<SiteConfig>();
            var wanted = new Dictionary<string, (VpnSite site, string key)>();
            foreach (var site in json["sites"]?.Children<JObject>() ?? Enumerable.Empty<JObject>())
            {
                var vpnSite = new VpnSite
                {
                    Name = (string)site["name"],
                    Ip4 = (string)site["ipv4"],
                    Ip6 = (string)site["ipv6"],
                    EntitlementBasedRouting = (bool?)site["entitlementBasedRouting"] ?? false,
                    Routes = site["routes"]?.ToObject<List<string>>() ?? new List<string>(),
                    ExcludedRoutes = site["excludedRoutes"]?.ToObject<List<string>>() ?? new List<string>(),
                    SpaConfigWithMode = site["spaConfigWithMode"]?.ToObject<SpaConfigWithMode>(),
                    Gateways = (site["gateways"]?.ToObject<List<Gateway>>() ?? new List<Gateway>()).Select(g => new VpnGateway(g)).ToList()
                };
                wanted[vpnSite.Name] = (vpnSite, site.ToString(Formatting.None) + config.CaCert + config.ClientCertificateP12);
            }
            lock (_lock)
            {
                foreach (var old in _sites.Values.Where(t => wanted.GetValueOrDefault(t.Proxy.Name).key != t.Key).ToList())
                {
                    old.Stop();
                    _sites.Remove(old.Proxy.Name);
                    _statuses.Remove(old.Proxy.Name);
                    _routes.Remove(old.Proxy.ProxySiteId);
                }
                foreach (var (name, (site, key)) in wanted.Where(w => !_sites.ContainsKey(w.Key)))
                {
                    _statuses[name] = Status(TunSiteStatus.Down, null, null, null, SslErrorCode.NO_ERROR, 0);
                    _sites[name] = new SiteTunnel(new VpnProxySite(site) { ProxySiteId = ++_lastSiteId }, key, config.ClientCertificateP12, config.CaCert, this);
                }
                _configured = true;
            }
            SendStatus();
            SendSettings();
        }

        private void Relay(string site, string message)
        {
            SiteTunnel tunnel;
            lock (_lock)
            {
                tunnel = _sites.GetValueOrDefault(site);
            }
            if (tunnel == null || !tunnel.Proxy.SendTo(message))
            {
                Console.WriteLine($"site {site}: no tunnel, message dropped");
            }
        }

        private static JObject Status(TunSiteStatus status, string gatewayId, string host, string ip, SslErrorCode errorCode, int protocolVersion)
        {
            return new JObject
            {
                ["siteState"] = status == TunSiteStatus.Down ? "Disconnected" : status.ToString(),
                ["error"] = errorCode == SslErrorCode.NO_ERROR ? null : errorCode.ToString(),
                ["errorCode"] = (int)errorCode,
                ["gatewayId"] = gatewayId,
                ["protocolVersion"] = protocolVersion,
                ["host"] = host,
                ["ip"] = ip
            };
        }

        public override void SetSiteStatus(string siteName, string gatewayId, string host, string ip, TunSiteStatus status, SslErrorCode errorCode, int protocolVersion)
        {
            Console.WriteLine($"site {siteName}: {status} {gatewayId} {errorCode}");
            lock (_lock)
            {
                if (!_sites.ContainsKey(siteName))
                    return;
                _statuses[siteName] = Status(status, gatewayId, host, ip, errorCode, protocolVersion);
            }
            SendStatus();
        }

        public override void SendTo(string siteName, string message)
        {
            StreamWriter channel;
            lock (_lock)
            {
                channel = _siteChannels.GetValueOrDefault(siteName);
            }
            if (channel == null)
                Console.WriteLine($"site {siteName}: no channel, gateway message dropped");
            else
                Send(channel, message);
        }

        public override void AddSiteRoute(long proxySiteId, string route) => ChangeRoute(proxySiteId, route, true);

        public override void RemoveSiteRoute(long proxySiteId, string route) => ChangeRoute(proxySiteId, route, false);

        private void ChangeRoute(long proxySiteId, string route, bool add)
        {
            Console.WriteLine($"route {(add ? "added" : "removed")}: {route}");
            lock (_lock)
            {
                if (!_routes.TryGetValue(proxySiteId, out var routes))
                    _routes[proxySiteId] = routes = new HashSet<string>();
                if (add)
                    routes.Add(route);
                else
                    routes.Remove(route);
            }
            SendSettings();
        }

        private void SendStatus()
        {
            lock (_lock)
            {
                Send(_tun, new JObject { ["type"] = "status", ["sites"] = JObject.FromObject(_statuses) });
            }
        }

        private void SendSettings()
        {
            lock (_lock)
            {
                var settings = JObject.FromObject(new LiveTunServiceContract { Connected = _configured });
                settings["routes"] = new JArray(_routes.Values.SelectMany(r => r).Distinct().OrderBy(r => r));
                Send(_tun, new JObject { ["type"] = "settings", ["settings"] = settings });
            }
        }

        private static void Send(StreamWriter channel, JToken message)
        {
            Send(channel, message.ToString(Formatting.None));
        }

        private static void Send(StreamWriter channel, string line)
        {
            if (channel == null)
                return;
            try
            {
                lock (channel)
                {
                    channel.WriteLine(line);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                Console.WriteLine($"send failed: {e.Message}");
            }
        }
    }
}
