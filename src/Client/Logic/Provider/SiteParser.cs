/*
 * Turns one entitlement token and its SPA settings into a Site. The site name, routes and routing
 * mode come from the site info, the IPv4 and IPv6 addresses from the entitlement info, and the
 * gateways from the site's gateway list.
 */
using System.Linq;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider
{
    public static class SiteParser
    {
        public static Site CreateSite(EntitlementToken entitlementToken, SpaConfigWithMode spaConfigWithMode)
        {
            var siteName = entitlementToken.SiteInfo.Name;
            // Missing route and excluded-route lists become empty lists, so a Site never receives
            // null for either.
            var routes = entitlementToken.SiteInfo.Routes ?? new System.Collections.Generic.List<string>();
            var excludedRoutes = entitlementToken.SiteInfo.ExcludedRoutes ?? new System.Collections.Generic.List<string>();
            var ipv4 = entitlementToken.EntitlementInfo.AllocatedIpv4;
            var ipv6 = entitlementToken.EntitlementInfo.AllocatedIpv6;
            // Each gateway keeps its name, URL and weight, and its protocol enum is passed as its
            // lower-cased name text.
            var gateways = entitlementToken.SiteInfo.Gateways.Select(gatewayInfo => new Components.Gateway.Types.Gateway(gatewayInfo.Name, gatewayInfo.VpndUrl, gatewayInfo.VpnProtocol.ToString().ToLower(), gatewayInfo.Weight)).ToList();

            return new Site(siteName, ipv4, ipv6, gateways, entitlementToken.SiteInfo.EntitlementBasedRouting, routes, excludedRoutes, spaConfigWithMode);
        }
    }
}
