/*
 * Carries a SAML response under the JSON name SAMLResponse.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service
{
    [DataContract]
    public class SamlTokenContract
    {
        [DataMember(Name = "SAMLResponse")]
        public string SAMLResponse { get; set; }
    }
}
