using System;
using Shared.Service.Headless;
using Shared.Service.Interfaces;

namespace Shared.Service
{
    public class ServiceListener
    {
        public ServiceListener(IServiceServerCommunicationFactory communicationServerFactory, HeadlessConnectionFactory connectionFactory)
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
