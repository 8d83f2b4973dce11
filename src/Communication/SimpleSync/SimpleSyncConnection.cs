using System;
using Shared.Base.Stream.Interfaces;
using Shared.Communication.JsonRpc.Interfaces;

namespace Shared.Communication.SimpleSync
{
    public class SimpleSyncConnection : IDisposable
    {
        public SimpleSyncConnection(IJsonRpcService rpc, ITextMessageCommunication communication, bool isMainConnection)
        {
        }
        public void Start()
        {
            throw new NotImplementedException();
        }
        public void Save(object data)
        {
            throw new NotImplementedException();
        }
        public void Dispose()
        {
            throw new NotImplementedException();
        }
    }
}
