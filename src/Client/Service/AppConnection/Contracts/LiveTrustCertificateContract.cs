/*
 * Login step that shows a certificate for the user to trust: subject, issuer, validity dates and
 * fingerprint, a flag for whether a controller switch is under way, and a Trusted flag.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveTrustCertificateContract : LiveLoginContract
    {
        public override string Type => "trustCertificate";

        [DataMember(Name = "subject")]
        public string Subject { get; set; }

        [DataMember(Name = "issuer")]
        public string Issuer { get; set; }

        /// <summary>
        /// The validity dates are plain strings, so their format is whatever the sender writes.
        /// </summary>
        [DataMember(Name = "validFrom")]
        public string ValidFrom { get; set; }

        [DataMember(Name = "validTo")]
        public string ValidTo { get; set; }

        [DataMember(Name = "fingerprint")]
        public string Fingerprint { get; set; }

        [DataMember(Name = "switchingController")]
        public bool SwitchingController { get; set; }

        [DataMember(Name = "trusted")]
        public bool Trusted { get; set; }
    }
}
