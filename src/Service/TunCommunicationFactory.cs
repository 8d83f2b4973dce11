using System;
using System.IO;
using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Spa;
using Shared.Openssl.Server;
using Shared.Service.Interfaces;

namespace Shared.Service
{
    /// <summary>
    /// Opens one TCP connection to the tunnel driver per channel. The first line names the
    /// channel: {"channel":id,"url":url,"version":N}; then one JSON message a line. The CA and
    /// SPA settings are the driver's business (it has them from the site config).
    /// </summary>
    public class TunCommunicationFactory : ITextCommunicationFactory
    {
        private readonly string _host;
        private readonly int _port;

        /// <summary>
        /// address: "host:port" (an IPv6 host in brackets).
        /// </summary>
        public TunCommunicationFactory(string address)
        {
            var colon = address.LastIndexOf(':');
            _host = address.Substring(0, colon).Trim('[', ']');
            _port = int.Parse(address.Substring(colon + 1));
        }

        public ITextMessageCommunication CreateTextMessageCommunication(string id, Uri url, string validationCertificate,
            SpaConfig spa, int connectionTimeout, int version)
        {
            var tcp = new TcpCommunication(_host, _port);
            try
            {
                tcp.Connect();
                var channel = new TextLineStreamToMessageCommunication(tcp);
                var first = new JObject { ["channel"] = id, ["url"] = url?.ToString(), ["version"] = version };
                channel.SendMessage(first.ToString(Formatting.None));
                return channel;
            }
            catch (Exception e) when (e is SocketException || e is IOException)
            {
                tcp.Dispose();
                throw new IOException($"Tunnel driver {_host}:{_port} unreachable for channel '{id}': {e.Message}", e);
            }
        }
    }
}
