using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// One site's state as the tunnel driver reports it. ErrorCode is a TunDriverError value;
    /// GatewayId is the gateway's name.
    /// </summary>
    [DataContract]
    public class SiteStatus
    {
        [DataMember(Name = "siteState")]
        [JsonConverter(typeof(StringEnumConverter))]
        public SiteState SiteState { get; set; }
        [DataMember(Name = "error")]
        public string Error { get; set; }
        [DataMember(Name = "errorCode")]
        public int ErrorCode { get; set; }
        [DataMember(Name = "gatewayId")]
        public string GatewayId { get; set; }
        [DataMember(Name = "protocolVersion")]
        public int ProtocolVersion { get; set; }
        [DataMember(Name = "host")]
        public string Host { get; set; }
        [DataMember(Name = "ip")]
        public string Ip { get; set; }
    }
}
