/*
 * Holds the full tunnel configuration: a fixed site list plus settable DNS, ringfence,
 * verification, controller and certificate fields. Sites comes only through the constructor, while
 * every other field is filled in by assignment after construction.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Client.Logic.Provider.Contracts;

namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// Everything the tunnel driver needs, sent as "config". ToString leaves out the CA and the
    /// client certificate.
    /// </summary>
    [DataContract]
    public class SiteConfig
    {
        /// <summary>
        /// A null list becomes an empty one, so a config built here always has Sites to enumerate;
        /// ToString joins it without a null check.
        /// </summary>
        public SiteConfig(List<Site> sites)
        {
            Sites = sites ?? new List<Site>();
        }
        [DataMember(Name = "sites")]
        public List<Site> Sites { get; }
        [DataMember(Name = "caCert")]
        public string CaCert { get; set; }
        [DataMember(Name = "clientCertificateP12")]
        public string ClientCertificateP12 { get; set; }
        [DataMember(Name = "dnsServers")]
        public List<string> DnsServers { get; set; }
        [DataMember(Name = "dnsSearchDomains")]
        public List<string> DnsSearchDomains { get; set; }
        [DataMember(Name = "blockLocalDnsRequests")]
        public bool BlockLocalDnsRequests { get; set; }
        [DataMember(Name = "ringfenceRules")]
        public List<RingfenceContract> RingfenceRules { get; set; }
        [DataMember(Name = "verifyFirewall")]
        public bool VerifyFirewall { get; set; }
        [DataMember(Name = "verifyRoutes")]
        public bool VerifyRoutes { get; set; }
        [DataMember(Name = "controllers")]
        public List<string> Controllers { get; set; }

        /// <summary>
        /// Each site is written through Site.ToString and joined with " | ". Other lists that are
        /// null print as [], and the certificates print only True or False for whether they are
        /// set.
        /// </summary>
        public override string ToString()
        {
            return $"Sites: [{string.Join(" | ", Sites)}], DnsServers: [{string.Join(", ", DnsServers ?? new List<string>())}], " +
                   $"DnsSearchDomains: [{string.Join(", ", DnsSearchDomains ?? new List<string>())}], BlockLocalDnsRequests: {BlockLocalDnsRequests}, " +
                   $"RingfenceRules: {RingfenceRules?.Count ?? 0}, VerifyFirewall: {VerifyFirewall}, VerifyRoutes: {VerifyRoutes}, " +
                   $"Controllers: [{string.Join(", ", Controllers ?? new List<string>())}], CaCert: {CaCert != null}, ClientCertificateP12: {ClientCertificateP12 != null}";
        }
    }
}
