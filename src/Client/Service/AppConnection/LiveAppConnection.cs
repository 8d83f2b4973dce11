using Newtonsoft.Json.Linq;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Service.AppConnection.Contracts.Outgoing;
using Shared.Communication.Rpc;
using Shared.Communication.Rpc.Interfaces;
using Shared.Communication.SimpleSync;
using Shared.Utility.Json;

namespace Shared.Client.Service.AppConnection
{
    /// <summary>
    /// A sync connection to one UI that keeps its main-connection flag so LiveApp can free the main
    /// slot when it closes.
    /// </summary>
    public class LiveAppConnection : SimpleSyncConnection
    {
        public bool IsMainConnection { get; private set; }

        public LiveAppConnection(SimpleSyncRpc rpc, ITextMessageCommunication communication, bool isMainConnection) : base(rpc, communication, isMainConnection)
        {
            // A copy of the flag is also passed to the base connection, which uses it to refuse
            // main-only calls.
            IsMainConnection = isMainConnection;
            
        }
    }
}
