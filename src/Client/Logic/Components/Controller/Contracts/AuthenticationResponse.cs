/*
 * Carries what the controller hands back with a claims token: session settings such as the
 * inactivity time-out, DNS servers and search domains, local DNS blocking and FIPS mode, plus a
 * password warning and the device checks and script checksums to act on.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Answer of /authentication and /on-boarding/otp. ClaimsToken is parsed from the JSON string
    /// "claimsToken" by ControllerCoreApi; the lists are never null.
    /// </summary>
    [DataContract]
    public class AuthenticationResponse
    {
        /// <summary>
        /// It has no DataMember attribute, so deserialization leaves it null; Authenticate sets it
        /// afterwards from the raw string.
        /// </summary>
        public ClaimsToken ClaimsToken { get; set; }
        [DataMember(Name = "onBoardingCookie")]
        public string OnBoardingCookie { get; set; }
        [DataMember(Name = "passwordWarning")]
        public PasswordWarningContract PasswordWarning { get; set; }
        [DataMember(Name = "onDemandClaims")]
        public List<OnDemandClaimContract> OnDemandClaims { get; set; } = new List<OnDemandClaimContract>();
        [DataMember(Name = "deviceScriptChecksums")]
        public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; set; } = new List<DeviceScriptChecksumContract>();
        [DataMember(Name = "fipsEnabled")]
        public bool FipsEnabled { get; set; }
        [DataMember(Name = "inactivityTimeoutMinutes")]
        public int InactivityTimeoutMinutes { get; set; }
        [DataMember(Name = "dnsServers")]
        public List<string> DnsServers { get; set; } = new List<string>();
        [DataMember(Name = "dnsSearchDomains")]
        public List<string> DnsSearchDomains { get; set; } = new List<string>();
        [DataMember(Name = "blockLocalDnsRequests")]
        public bool BlockLocalDnsRequests { get; set; }
    }
}
