/*
 * Holds the parameters of an OTP prompt as a data contract, each property bound to the JSON member
 * named in its DataMember attribute, and derives from them which control-channel type the prompt
 * counts as.
 */
using System.Runtime.Serialization;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Remedy.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Params of the gateway's "otp" request. Seed asks the client to fetch an OTP seed first;
    /// Error is shown next to the prompt.
    /// </summary>
    [DataContract]
    public class RemedyOtp : IControlChannelAction
    {
        [DataMember(Name = "message")]
        public string Message { get; set; }
        [DataMember(Name = "remedyProperties")]
        public RemedyProperties RemedyProperties { get; set; }
        [DataMember(Name = "push")]
        public bool Push { get; set; }
        [DataMember(Name = "fido2")]
        public bool FIDO2 { get; set; }
        [DataMember(Name = "state")]
        public string State { get; set; }
        [DataMember(Name = "timeout")]
        public int Timeout { get; set; }
        [DataMember(Name = "sendPassword")]
        public bool SendPassword { get; set; }
        [DataMember(Name = "error")]
        public string Error { get; set; }
        [DataMember(Name = "seed")]
        public bool Seed { get; set; }

        /// <summary>
        /// Seed is checked first, so Seed true with Error "bad code" still gives OtpWithSeed; Seed
        /// false with Error null or "" gives Otp; Seed false with Error "bad code" gives
        /// OtpWithError.
        /// </summary>
        public ControlChannelType Type => Seed ? ControlChannelType.OtpWithSeed
            : string.IsNullOrEmpty(Error) ? ControlChannelType.Otp : ControlChannelType.OtpWithError;
    }
}
