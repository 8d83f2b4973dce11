/*
 * Raw authorization answer; Authorize wraps each entitlement token string in an EntitlementToken
 * and replaces any missing list with an empty one, so the lists here can be null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Client.Service.AppConnection;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Answer of /authorization; the entitlement tokens are compact JWTs, one per site.
    /// </summary>
    [DataContract]
    public class AuthorizationContract
    {
        [DataMember(Name = "entitlementTokens")]
        public List<string> EntitlementTokens { get; set; }
        [DataMember(Name = "uiInfos")]
        public List<LiveEntitlementsInfo> UiInfos { get; set; }
        [DataMember(Name = "ringfenceRules")]
        public List<RingfenceRuleContract> RingfenceRules { get; set; }
        /// <summary>
        /// MessageOfTheDay and ClientUpdateUrl are passed on as given and are null when absent; a
        /// missing TamperProofing reads as false.
        /// </summary>
        [DataMember(Name = "messageOfTheDay")]
        public string MessageOfTheDay { get; set; }
        [DataMember(Name = "clientUpdateUrl")]
        public string ClientUpdateUrl { get; set; }
        [DataMember(Name = "tamperProofing")]
        public bool TamperProofing { get; set; }
    }
}
