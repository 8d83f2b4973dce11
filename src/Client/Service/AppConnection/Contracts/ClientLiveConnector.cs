/*
 * Static factory that wraps an RPC handler and a text-message channel in a SimpleSyncConnection,
 * passing through whether it is the main connection.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Communication.SimpleSync;

namespace Shared.Client.Service.AppConnection.Contracts
{
    public static class ClientLiveConnector
    {
        public static SimpleSyncConnection Connect(IJsonRpcService rpc, ITextMessageCommunication communication, bool isMainConnection)
        {
            return new SimpleSyncConnection(rpc, communication, isMainConnection);
        }
    }
}
