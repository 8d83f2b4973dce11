/*
 * Carries the text to show and the remedy's properties; the handler passes the whole object,
 * unchanged, to the remedy consumer, and Type marks it as a password renewal.
 */
using System.Runtime.Serialization;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Remedy.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Params of the gateway's "renew-password" request.
    /// </summary>
    [DataContract]
    public class RemedyEnterPassword : IControlChannelAction
    {
        [DataMember(Name = "message")]
        public string Message { get; set; }
        [DataMember(Name = "remedyProperties")]
        public RemedyProperties RemedyProperties { get; set; }

        public ControlChannelType Type => ControlChannelType.RenewPassword;
    }
}
