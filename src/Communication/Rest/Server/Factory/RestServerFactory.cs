using System;
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Http.Server;

namespace Shared.Communication.Rest.Server.Factory
{
    public static class RestServerFactory
    {
        public static HttpServer CreateWwwFormRestServer(int port, IRestServerService service)
        {
            throw new NotImplementedException();
        }
    }
}
