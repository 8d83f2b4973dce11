/*
 * Stores the action center, port and quit-on-connection-lost flag once, then passes the same three
 * values to every TcpServiceListener it creates, so each listener is configured alike.
 */
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Service
{
    /// <summary>
    /// Makes the UI link listeners of app mode (websocket JSON-RPC on 127.0.0.1:port).
    /// </summary>
    public class TcpServiceListenerFactory : IServiceListenerFactory
    {
        private readonly IActionCenterConsumer _actionCenter;
        private readonly int _port;
        private readonly bool _quitOnConnectionLost;

        public TcpServiceListenerFactory(IActionCenterConsumer actionCenter, int port, bool quitOnConnectionLost)
        {
            _actionCenter = actionCenter;
            _port = port;
            _quitOnConnectionLost = quitOnConnectionLost;
        }

        public IServiceListener CreateServiceListener()
        {
            // Builds a new listener on each call; nothing is cached or started here.
            return new TcpServiceListener(_actionCenter, _port, _quitOnConnectionLost);
        }
    }
}
