using System.Runtime.Serialization;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    [DataContract]
    public class RemedyReason : IControlChannelAction
    {
        public ControlChannelType Type => ControlChannelType.Reason;
        [DataMember(Name = "message")]
        public string Message { get; set; }
        [DataMember(Name = "claimSuffix")]
        public string ClaimSuffix { get; set; }
    }
}
