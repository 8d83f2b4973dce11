using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection
{
    /// <summary>
    /// Entitlement summary sent to the UI, with JSON names given by the DataMember attributes.
    /// </summary>
    [DataContract]
    public class LiveEntitlementsInfo
    {
        [DataMember(Name = "siteName")]
        public string SiteName { get; set; }
        
        [DataMember(Name = "connectedGateway")]
        public string ConnectedGateWay { get; set; }

        /// <summary>
        /// Each entry lists its actions and conditions; ports are kept as strings, so ranges or
        /// other text pass through unchanged.
        /// </summary>
        [DataMember(Name = "entitlements")]
        public List<LiveEntitlementEntryContract> Entitlements { get; set; }
    }

    [DataContract]
    public class LiveEntitlementEntryContract
    {
        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "actions")]
        public List<LiveEntitlementActionContract> Actions { get; set; }

        [DataMember(Name = "conditions")]
        public List<string> Conditions { get; set; }
    }

    [DataContract]
    public class LiveEntitlementActionContract
    {
        [DataMember(Name = "action")]
        public string Action { get; set; }

        [DataMember(Name = "subtype")]
        public string Subtype { get; set; }

        [DataMember(Name = "hosts")]
        public List<string> Hosts { get; set; }

        [DataMember(Name = "ports")]
        public List<string> Ports { get; set; }

        [DataMember(Name = "types")]
        public List<string> Types { get; set; }
    }
}
