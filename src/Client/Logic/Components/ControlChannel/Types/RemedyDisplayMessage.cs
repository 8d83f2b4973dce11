/*
 * Message comes straight from the gateway's JSON; the handler forwards the whole object unchanged
 * to the remedy consumer, and Type marks it as a display-message action.
 */
using System.Runtime.Serialization;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Params of the gateway's "display-message" request.
    /// </summary>
    [DataContract]
    public class RemedyDisplayMessage : IControlChannelAction
    {
        [DataMember(Name = "message")]
        public string Message { get; set; }

        public ControlChannelType Type => ControlChannelType.DisplayMessage;
    }
}
