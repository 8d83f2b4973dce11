/*
 * Holds one VPN site's settings as plain properties: name, IPv4 and IPv6 strings, routes and
 * excluded routes, gateways, SPA configuration and an entitlement-based routing flag.
 */
using System.Collections.Generic;
using Shared.Client.Spa;

namespace Shared.Vpn
{
    public class VpnSite
    {
        public string Name { get; set; }
        public string Ip4 { get; set; }
        public string Ip6 { get; set; }
        public List<string> Routes { get; set; }
        public List<VpnGateway> Gateways { get; set; }
        public List<string> ExcludedRoutes { get; set; }
        public SpaConfigWithMode SpaConfigWithMode { get; set; }
        public bool EntitlementBasedRouting { get; set; }
    }
}
