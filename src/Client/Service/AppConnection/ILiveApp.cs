using System;
using Shared.Base.Stream.Interfaces;

namespace Shared.Client.Service.AppConnection
{
    public interface ILiveApp
    {
        void Dispose(bool killConnections);
        void Dispose();
        IDisposable StartServiceConnection(ITextMessageCommunication websocketServerConnection);
        IDisposable StartServiceConnectionEx(LiveRpc rpc, ITextMessageCommunication websocketServerConnection);
        void Save(object data);
    }
}
