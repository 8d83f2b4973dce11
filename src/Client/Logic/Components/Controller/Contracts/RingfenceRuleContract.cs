/*
 * A named rule and its actions; Authorize passes the rules on unchanged, replacing only a missing
 * rule list with an empty one.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    [DataContract]
    public class RingfenceRuleContract
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }
        [DataMember(Name = "actions")]
        public List<RingfenceRuleActionContract> Actions { get; set; }
    }
}
