/*
 * Serialized as the "os" claim of the untrusted claims token, under the keys "name" and "version".
 */
using System.Runtime.Serialization;

namespace Shared.Client.DeviceClaims.Interfaces
{
    [DataContract]
    public class Os
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }
        [DataMember(Name = "version")]
        public string Version { get; set; }
    }
}
