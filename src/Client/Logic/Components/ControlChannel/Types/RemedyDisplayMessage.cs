using System.Runtime.Serialization;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    [DataContract]
    public class RemedyDisplayMessage : IControlChannelAction
    {
        public ControlChannelType Type => ControlChannelType.DisplayMessage;
        [DataMember(Name = "message")]
        public string Message { get; set; }
    }
}
