using System;
using System.Collections.Generic;

namespace Shared.Client.Vpn
{
    public class VpnService
    {
        public string Name { get; set; }
        public bool Connected { get; set; }
        public string ConnectedGateway { get; set; }
        public static bool AreServicesEqual(List<VpnService> services, List<VpnService> otherServices)
        {
            throw new NotImplementedException();
        }
    }
}
