using System.Collections.Generic;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.Sites.Types
{
    using Gateway = Shared.Client.Logic.Components.Gateway.Types.Gateway;

    public class Site
    {
        public Site(string name, string ipv4, string ipv6, List<Gateway> gateways, bool entitlementBasedRouting, List<string> routes, List<string> excludedRoutes, SpaConfigWithMode spaConfigWithMode)
        {
        }
    }
}
