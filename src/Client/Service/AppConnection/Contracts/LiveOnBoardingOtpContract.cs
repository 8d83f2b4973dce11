using System;
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveOnBoardingOtpContract : LiveLoginContract
    {
        public LiveOnBoardingOtpContract(string message, string secret, string barcode, string otpAuthUrl)
        {
        }
        public override string Type => "onBoardingOtp";
        [DataMember(Name = "pinErrorMessage")]
        public string PinErrorMessage { get; set; }
        [DataMember(Name = "extraMessage")]
        public string ExtraMessage { get; set; }
        [DataMember(Name = "otp")]
        public string Otp { get; set; }
        [DataMember(Name = "push")]
        public bool Push { get; set; }
        [DataMember(Name = "fIDO2")]
        public bool FIDO2 { get; set; }
        [DataMember(Name = "isFIDO2RegistrationFlow")]
        public bool IsFIDO2RegistrationFlow { get; set; }
        [DataMember(Name = "waitingPush")]
        public bool WaitingPush { get; set; }
    }
}
