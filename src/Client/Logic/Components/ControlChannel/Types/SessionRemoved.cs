/*
 * Reason is free text from the gateway; the handler only logs it and then marks this site's
 * gateway as disconnected, whatever the reason says.
 */
using System.Runtime.Serialization;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Params of the gateway's "session-removed" request.
    /// </summary>
    [DataContract]
    public class SessionRemoved : IControlChannelAction
    {
        [DataMember(Name = "reason")]
        public string Reason { get; set; }

        public ControlChannelType Type => ControlChannelType.SessionRemoved;
    }
}
