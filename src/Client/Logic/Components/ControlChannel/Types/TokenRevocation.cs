using System.Runtime.Serialization;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Params of the gateway's "token-revocation" request: the token stops working after
    /// SecondsLeft.
    /// </summary>
    [DataContract]
    public class TokenRevocation : IControlChannelAction
    {
        [DataMember(Name = "tokenId")]
        public string TokenId { get; set; }
        [DataMember(Name = "secondsLeft")]
        public int SecondsLeft { get; set; }

        public ControlChannelType Type => ControlChannelType.Revocation;
    }
}
