/*
 * One gateway of a site, as listed in SiteInfo.Gateways, with its control and VPN URLs, protocol
 * and weight.
 */
using System;

namespace Shared.Client.Tokens
{
    public class GatewayInfo
    {
        public string Name { get; set; }
        public Uri ControlChannelUrl { get; set; }
        public string VpndUrl { get; set; }
        public VpnProtocol VpnProtocol { get; set; }
        public int Weight { get; set; }
    }
}
