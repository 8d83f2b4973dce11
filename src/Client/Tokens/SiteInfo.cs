/*
 * Site data from an entitlement token's site claim; TokenProvider finds tokens by Name, and
 * EntitlementToken replaces a missing Gateways list with an empty one.
 */
using System.Collections.Generic;

namespace Shared.Client.Tokens
{
    public class SiteInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int ApiVersion { get; set; }
        public string SpaKey { get; set; }
        public List<GatewayInfo> Gateways { get; set; }
        public List<string> Routes { get; set; }
        public List<string> ExcludedRoutes { get; set; }
        public bool EntitlementBasedRouting { get; set; }
    }
}
