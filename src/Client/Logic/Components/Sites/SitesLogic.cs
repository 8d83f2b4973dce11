using System;
using System.Collections.Generic;
using Shared.Base.Types;
using Shared.Client.Vpn;

namespace Shared.Client.Logic.Components.Sites
{
    using Shared.Client.Logic.Components.Sites.Types;

    public class SitesLogic
    {
        public LogicStatus Status { get; set; }
        public List<VpnService> GetServices(bool connected)
        {
            throw new NotImplementedException();
        }
        public void SynchronizeSites(Sites sites, Time currentTime)
        {
            throw new NotImplementedException();
        }
        public void Dispose()
        {
            throw new NotImplementedException();
        }
    }
}
