/*
 * Wires a raw client into a service-link connection that shares the one ConfigureParser and
 * ServiceUiHandler; each CreateConnection must be paired with a Release.
 */
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Communication.SimpleSync;
using Shared.Service.Configurator;

namespace Shared.Service.Headless
{
    /// <summary>
    /// Makes service-link connections: newline-framed JSON-RPC served by a HeadlessRpc, never
    /// main, receiving the handler's save pushes while registered.
    /// </summary>
    public class HeadlessConnectionFactory
    {
        private readonly ConfigureParser _configureParser;
        private readonly ServiceUiHandler _serviceUiHandler;

        public HeadlessConnectionFactory(ConfigureParser configureParser, ServiceUiHandler serviceUiHandler)
        {
            _configureParser = configureParser;
            _serviceUiHandler = serviceUiHandler;
        }

        public SimpleSyncConnection CreateConnection(ICommunication client)
        {
            // Turns lines into messages; the HeadlessCommunication wrapper also goes to the RPC,
            // so exit can close this channel after its reply.
            var communication = new HeadlessCommunication(new TextLineStreamToMessageCommunication(client));
            var rpc = new HeadlessRpc(_serviceUiHandler.LiveLogic, _configureParser, _serviceUiHandler, communication);
            var connection = new SimpleSyncConnection(rpc, communication, false);
            // Registered before returning, so the handler's saves reach it; without Release it
            // stays on the push list.
            _serviceUiHandler.Register(connection);
            return connection;
        }

        public void Release(SimpleSyncConnection connection)
        {
            _serviceUiHandler.Unregister(connection);
        }
    }
}
