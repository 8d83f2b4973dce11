using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// A device check the controller asks for: the claim Name, the Command (a member name of
    /// IOnDemandClaimProvider, e.g. "fileExists") and its Args (the path or process name).
    /// </summary>
    [DataContract]
    public class OnDemandClaimContract
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }
        [DataMember(Name = "command")]
        public string Command { get; set; }
        [DataMember(Name = "args")]
        public List<string> Args { get; set; }

        public override string ToString()
        {
            return $"{Name}: {Command}({string.Join(", ", Args ?? new List<string>())})";
        }
    }
}
