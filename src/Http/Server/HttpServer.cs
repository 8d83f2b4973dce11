using System;

namespace Shared.Http.Server
{
    public class HttpServer
    {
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
