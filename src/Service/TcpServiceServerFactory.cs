/*
 * Builds a new TCP listener for the service link on the configured port at each call.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Openssl.Server;
using Shared.Service.Interfaces;

namespace Shared.Service
{
    /// <summary>
    /// The service link on 127.0.0.1:port.
    /// </summary>
    public class TcpServiceServerFactory : IServiceServerCommunicationFactory
    {
        private readonly int _port;

        public TcpServiceServerFactory(int port)
        {
            _port = port;
        }

        public ICommunicationServer CreateServerCommunication()
        {
            // The caller subscribes to the listener and starts it.
            return new TcpSocketListener(_port, "Service link", false);
        }
    }
}
