using System.Runtime.Serialization;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Remedy.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    [DataContract]
    public class RemedyEnterPassword : IControlChannelAction
    {
        public ControlChannelType Type => ControlChannelType.RenewPassword;
        [DataMember(Name = "message")]
        public string Message { get; set; }
        [DataMember(Name = "remedyProperties")]
        public RemedyProperties RemedyProperties { get; set; }
    }
}
