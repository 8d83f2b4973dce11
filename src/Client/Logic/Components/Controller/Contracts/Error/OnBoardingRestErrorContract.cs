/*
 * Error body of an on-boarding call: OtpRequired tells whether a one-time password must be
 * supplied, with OtpMessage as its accompanying text.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error
{
    [DataContract]
    public class OnBoardingRestErrorContract
    {
        [DataMember(Name = "otpRequired")]
        public bool OtpRequired { get; set; }
        [DataMember(Name = "otpMessage")]
        public string OtpMessage { get; set; }
        [DataMember(Name = "message")]
        public string Message { get; set; }
    }
}
