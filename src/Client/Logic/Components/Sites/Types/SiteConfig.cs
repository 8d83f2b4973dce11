using System.Collections.Generic;
using Shared.Client.Logic.Provider.Contracts;

namespace Shared.Client.Logic.Components.Sites.Types
{
    public class SiteConfig
    {
        public SiteConfig(List<Site> sites)
        {
        }
        public string CaCert { get; set; }
        public string ClientCertificateP12 { get; set; }
        public List<string> DnsServers { get; set; }
        public List<string> DnsSearchDomains { get; set; }
        public bool BlockLocalDnsRequests { get; set; }
        public List<RingfenceContract> RingfenceRules { get; set; }
        public bool VerifyFirewall { get; set; }
        public bool VerifyRoutes { get; set; }
        public List<string> Controllers { get; set; }
    }
}
