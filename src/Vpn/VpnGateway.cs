using System;
using System.Net;
using Shared.Client.Logic.Components.Gateway.Types;

namespace Shared.Vpn
{
    public class VpnGateway
    {
        /// <summary>
        /// Takes the site gateway's address as host:port (IPv6 in brackets); a scheme in front,
        /// as in a URL, is skipped.
        /// </summary>
        public VpnGateway(Gateway gateway)
        {
            Id = gateway.Id;
            Protocol = gateway.Protocol ?? "";
            Weight = gateway.Weight;
            var address = gateway.Address ?? "";
            var uri = new Uri(address.Contains("://") ? address : "tcp://" + address);
            Hostname = uri.DnsSafeHost;
            Ip = IPAddress.TryParse(Hostname, out _) ? Hostname : null;
            Port = uri.Port;
        }

        public string Id { get; }
        public string Hostname { get; }
        public string Ip { get; }
        public int Port { get; }
        public string Protocol { get; }
        public int Weight { get; }
    }
}
