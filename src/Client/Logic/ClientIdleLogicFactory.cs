using System;

namespace Shared.Client.Logic
{
    public class ClientIdleLogicFactory
    {
        public IClientIdleLogic Create()
        {
            throw new NotImplementedException();
        }
    }
}
