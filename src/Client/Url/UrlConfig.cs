using System.Runtime.Serialization;
using Shared.Client.Spa;

namespace Shared.Client.Url
{
    /// <summary>
    /// Settings that travel in the path of a pasted controller address: base64url of JSON
    /// {"spa":{"name","key"},"caFingerprint","identityProvider"}.
    /// </summary>
    [DataContract]
    public class UrlConfig
    {
        [DataMember(Name = "spa")]
        public SpaConfig Spa { get; set; }

        [DataMember(Name = "caFingerprint")]
        public string CaFingerprint { get; set; }

        [DataMember(Name = "identityProvider")]
        public string IdentityProviderName { get; set; }
    }
}
