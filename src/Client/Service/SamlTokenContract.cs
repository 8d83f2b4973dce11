using System.Runtime.Serialization;

namespace Shared.Client.Service
{
    [DataContract]
    public class SamlTokenContract
    {
        [DataMember(Name = "sAMLResponse")]
        public string SAMLResponse { get; set; }
    }
}
