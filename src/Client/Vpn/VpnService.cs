using System.Collections.Generic;

namespace Shared.Client.Vpn
{
    /// <summary>
    /// One site as the UI lists it.
    /// </summary>
    public class VpnService
    {
        public string Name { get; set; }
        public bool Connected { get; set; }
        public string ConnectedGateway { get; set; }

        /// <summary>
        /// True when both lists hold the same services in the same order (two nulls are equal).
        /// </summary>
        public static bool AreServicesEqual(List<VpnService> services, List<VpnService> otherServices)
        {
            if (services == null || otherServices == null)
            {
                return services == otherServices;
            }

            if (services.Count != otherServices.Count)
            {
                return false;
            }

            for (var i = 0; i < services.Count; i++)
            {
                var a = services[i];
                var b = otherServices[i];
                if (a == null || b == null)
                {
                    if (a != b)
                    {
                        return false;
                    }
                    continue;
                }

                if (a.Name != b.Name || a.Connected != b.Connected || a.ConnectedGateway != b.ConnectedGateway)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
