/*
 * Immutable-from-outside DNS configuration set once in the constructor. Copies of the struct share
 * the same list instances, and a default value holds null lists and false.
 */
using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Controller.Types
{
    public struct DnsSettings
    {
        public List<string> DnsServers { get; private set; }
        public List<string> DnsSearchDomains { get; private set; }
        public bool BlockLocalDnsRequests { get; private set; }

        public DnsSettings(List<string> servers, List<string> searchDomains, bool blockLocalDnsRequests)
        {
            DnsServers = servers;
            DnsSearchDomains = searchDomains;
            BlockLocalDnsRequests = blockLocalDnsRequests;
        }
    }
}
