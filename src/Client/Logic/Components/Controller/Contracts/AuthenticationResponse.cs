using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    [DataContract]
    public class AuthenticationResponse
    {
        [DataMember(Name = "claimsToken")]
        public ClaimsToken ClaimsToken { get; set; }
        [DataMember(Name = "onBoardingCookie")]
        public string OnBoardingCookie { get; set; }
        [DataMember(Name = "passwordWarning")]
        public PasswordWarningContract PasswordWarning { get; set; }
        [DataMember(Name = "onDemandClaims")]
        public List<OnDemandClaimContract> OnDemandClaims { get; set; }
        [DataMember(Name = "deviceScriptChecksums")]
        public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; set; }
        [DataMember(Name = "fipsEnabled")]
        public bool FipsEnabled { get; set; }
        [DataMember(Name = "inactivityTimeoutMinutes")]
        public int InactivityTimeoutMinutes { get; set; }
        [DataMember(Name = "dnsServers")]
        public List<string> DnsServers { get; set; }
        [DataMember(Name = "dnsSearchDomains")]
        public List<string> DnsSearchDomains { get; set; }
        [DataMember(Name = "blockLocalDnsRequests")]
        public bool BlockLocalDnsRequests { get; set; }
    }
}
