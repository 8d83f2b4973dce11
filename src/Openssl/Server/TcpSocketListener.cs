using System;
using Shared.Base.Stream.Interfaces;

namespace Shared.Openssl.Server
{
    public class TcpSocketListener
    {
        public event ConnectionOpenDelegate OnConnectionOpen;
        public TcpSocketListener(int port, string name, bool quitOnConnectionLost)
        {
        }
        public void Start()
        {
            throw new NotImplementedException();
        }
        public void Dispose()
        {
            throw new NotImplementedException();
        }
    }
}
