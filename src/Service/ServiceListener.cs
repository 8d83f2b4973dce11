/*
 * Runs the service-link server. Each accepted client gets a headless connection, which is
 * recorded, run on the server's thread and, when it ends, removed and released. Dispose closes the
 * server and every recorded connection. A flag set under the same lock keeps clients that arrive
 * later from being recorded after that.
 */
using System.Collections.Generic;
using Shared.Base.Stream.Interfaces;
using Shared.Communication.SimpleSync;
using Shared.Debug;
using Shared.Service.Headless;
using Shared.Service.Interfaces;

namespace Shared.Service
{
    /// <summary>
    /// Serves the service link: every accepted client gets a headless connection (never main),
    /// run on the thread the server hands the client over on.
    /// </summary>
    public class ServiceListener
    {
        private readonly IServiceServerCommunicationFactory _communicationServerFactory;
        private readonly HeadlessConnectionFactory _connectionFactory;
        private readonly List<SimpleSyncConnection> _connections = new List<SimpleSyncConnection>();
        private ICommunicationServer _server;
        /// <summary>
        /// Set under the list lock, so a client accepted during Dispose is closed at once instead
        /// of being added after the clear.
        /// </summary>
        private bool _disposed;

        public ServiceListener(IServiceServerCommunicationFactory communicationServerFactory, HeadlessConnectionFactory connectionFactory)
        {
            _communicationServerFactory = communicationServerFactory;
            _connectionFactory = connectionFactory;
        }

        /// <summary>
        /// Bind errors propagate.
        /// </summary>
        public void Start()
        {
            _server = _communicationServerFactory.CreateServerCommunication();
            _server.OnConnectionOpen += Serve;
            _server.Start();
        }

        private void Serve(ICommunication client)
        {
            // Created outside the lock and already registered with the UI handler, so even the
            // disposed path must release it.
            var connection = _connectionFactory.CreateConnection(client);
            lock (_connections)
            {
                if (_disposed)
                {
                    _connectionFactory.Release(connection);
                    connection.Dispose();
                    return;
                }
                _connections.Add(connection);
            }
            Log.Info("Service link client connected.");
            // Returns only when the connection ends; after that the connection is removed and
            // unregistered.
            connection.Start();
            lock (_connections)
            {
                _connections.Remove(connection);
            }
            _connectionFactory.Release(connection);
            Log.Info("Service link client disconnected.");
        }

        /// <summary>
        /// Stops accepting and closes every open connection. Idempotent, does not wait.
        /// </summary>
        public void Dispose()
        {
            _server?.Dispose();
            lock (_connections)
            {
                _disposed = true;
                foreach (var connection in _connections)
                {
                    // Ending a connection lets its Serve thread go on to remove it from the list
                    // and release it.
                    connection.Dispose();
                }
                _connections.Clear();
            }
        }
    }
}
