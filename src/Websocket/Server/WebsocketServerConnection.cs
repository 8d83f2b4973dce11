using System;
using Shared.Base.Stream.Interfaces;

namespace Shared.Websocket.Server
{
    public class WebsocketServerConnection : ITextMessageCommunication
    {
        public WebsocketServerConnection(ICommunication communication, string name)
        {
        }
        public void Start()
        {
            throw new NotImplementedException();
        }
        public void SendMessage(string message)
        {
            throw new NotImplementedException();
        }
        public string ReadMessage()
        {
            throw new NotImplementedException();
        }
        public void Dispose()
        {
            throw new NotImplementedException();
        }
    }
}
