/*
 * One service entry for the UI: its name, whether it is connected, and its gateway as a plain
 * string.
 */
using System.Runtime.Serialization;
using Shared.Client.Logic.Components.Gateway.Types;

namespace Shared.Client.Service.AppConnection.Contracts.Outgoing
{
    [DataContract]
    public class LiveServiceContract
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }
        [DataMember(Name = "connected")]
        public bool Connected { get; set; }
        [DataMember(Name = "gateway")]
        public string Gateway { get; set; }
    }
}
