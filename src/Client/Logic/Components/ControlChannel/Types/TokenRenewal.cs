/*
 * Only TokenId is read, and only for the log line; the handler marks the current claims token as
 * needing refresh regardless of which id arrives.
 */
using System.Runtime.Serialization;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Params of the gateway's "token-renewal" request.
    /// </summary>
    [DataContract]
    public class TokenRenewal : IControlChannelAction
    {
        [DataMember(Name = "tokenId")]
        public string TokenId { get; set; }

        public ControlChannelType Type => ControlChannelType.Renewal;
    }
}
