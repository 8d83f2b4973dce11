/*
 * Describes one site without allowing later changes: every property is get-only and set once in
 * the constructor, and the DataMember names give the JSON keys. ToString produces a log line that
 * lists gateways in full but only counts routes and excluded routes.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.Sites.Types
{
    using Gateway = Shared.Client.Logic.Components.Gateway.Types.Gateway;

    /// <summary>
    /// One entitled site as the tunnel driver receives it. The JSON names equal the constructor
    /// parameters, so the driver side reads it back through the constructor.
    /// </summary>
    [DataContract]
    public class Site
    {
        /// <summary>
        /// Lists are stored by reference, not copied, so a caller that changes the list it passed
        /// also changes this site; any argument may be null.
        /// </summary>
        public Site(string name, string ipv4, string ipv6, List<Gateway> gateways, bool entitlementBasedRouting, List<string> routes, List<string> excludedRoutes, SpaConfigWithMode spaConfigWithMode)
        {
            Name = name;
            Ipv4 = ipv4;
            Ipv6 = ipv6;
            Gateways = gateways;
            EntitlementBasedRouting = entitlementBasedRouting;
            Routes = routes;
            ExcludedRoutes = excludedRoutes;
            SpaConfigWithMode = spaConfigWithMode;
        }

        [DataMember(Name = "name")]
        public string Name { get; }
        [DataMember(Name = "ipv4")]
        public string Ipv4 { get; }
        [DataMember(Name = "ipv6")]
        public string Ipv6 { get; }
        [DataMember(Name = "gateways")]
        public List<Gateway> Gateways { get; }
        [DataMember(Name = "entitlementBasedRouting")]
        public bool EntitlementBasedRouting { get; }
        [DataMember(Name = "routes")]
        public List<string> Routes { get; }
        [DataMember(Name = "excludedRoutes")]
        public List<string> ExcludedRoutes { get; }
        [DataMember(Name = "spaConfigWithMode")]
        public SpaConfigWithMode SpaConfigWithMode { get; }

        /// <summary>
        /// Null lists print as empty or zero, so a site with no routes shows "Routes: 0" rather
        /// than throwing; only the SPA mode is written, not the rest of its config.
        /// </summary>
        public override string ToString()
        {
            return $"Name: {Name}, Ipv4: {Ipv4}, Ipv6: {Ipv6}, Gateways: [{string.Join("; ", Gateways ?? new List<Gateway>())}], Routes: {Routes?.Count ?? 0}, ExcludedRoutes: {ExcludedRoutes?.Count ?? 0}, Spa: {SpaConfigWithMode?.Mode}";
        }
    }
}
