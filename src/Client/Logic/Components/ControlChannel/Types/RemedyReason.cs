/*
 * Message and ClaimSuffix are read straight from the gateway's JSON; nothing here checks them, and
 * the handler forwards the whole object to the remedy consumer unchanged.
 */
using System.Runtime.Serialization;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Params of the gateway's "reason" request.
    /// </summary>
    [DataContract]
    public class RemedyReason : IControlChannelAction
    {
        [DataMember(Name = "message")]
        public string Message { get; set; }
        [DataMember(Name = "claimSuffix")]
        public string ClaimSuffix { get; set; }

        public ControlChannelType Type => ControlChannelType.Reason;
    }
}
