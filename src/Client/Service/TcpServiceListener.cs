using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Service.AppConnection;
using Shared.Openssl.Server;
using Shared.Websocket.Server;

namespace Shared.Client.Service
{
    /**
     * This class handles the uncoupled listener and the UI connections.
     * It also handles the UI client updates
     */
    public class TcpServiceListener : IServiceListener
    {
        private readonly TcpSocketListener _tcpListener;
        private readonly LiveApp _liveApp;

        // When used through the GUI, the _quitOnConnectionLost must be false, to prevent apps closing abnormally if the UI crashes
        // But when the UI is the only point of interaction (on a mobile platform), both _quitOnConnectionLost and  _useLimitedRpc must be true. 
        public TcpServiceListener(IActionCenterConsumer actionCenter, int port, bool quitOnConnectionLost)
        {
            // The same flag is handed to both the connection manager and the socket listener, so
            // losing the UI connection is treated the same way at both levels.
            _liveApp = new LiveApp(actionCenter, quitOnConnectionLost);
            _tcpListener = new TcpSocketListener(port, "Service", quitOnConnectionLost);
            _tcpListener.OnConnectionOpen+=Listener_OnConnectionOpen;
        }
 
        /// <summary>
        /// The TCP listener is always disposed; killConnections only decides whether the UI
        /// connections already open are closed as well.
        /// </summary>
        public void Dispose(bool killConnections)
        {
            _tcpListener.Dispose();
            _liveApp.Dispose(killConnections);
        }


        public void Dispose()
        {
            Dispose(true);
        }

        public void Start()
        {
            _tcpListener.Start();
        }

        private void Listener_OnConnectionOpen(ICommunication octetCommunication)
        {
            // Each accepted socket is wrapped as a websocket server and started before it is
            // registered with LiveApp.
            var server = new WebsocketServerConnection(octetCommunication, "Service Listener");
            server.Start();
            var conn = _liveApp.StartServiceConnection(server);
            // A null result means no connection was registered, so the raw socket is released here
            // to avoid leaking it.
            if (conn == null)
            {
                octetCommunication.Dispose();
            }
        }
    }
}
