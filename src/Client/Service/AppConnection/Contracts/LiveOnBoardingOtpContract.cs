/*
 * Login step for enrolling a one-time-password second factor. The constructor fills the enrollment
 * data, and the other fields carry the entered code, the push and FIDO2 choices, and error text
 * between the logic and the UI.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveOnBoardingOtpContract : LiveLoginContract
    {
        /// <summary>
        /// Only the four enrollment values are set here; Otp, the error messages and every flag
        /// start as null or false and are filled in later.
        /// </summary>
        public LiveOnBoardingOtpContract(string message, string secret, string barcode, string otpAuthUrl)
        {
            Message = message;
            Secret = secret;
            Barcode = barcode;
            OtpAuthUrl = otpAuthUrl;
        }
        public override string Type => "onBoardingOtp";
        [DataMember(Name = "message")]
        public string Message { get; set; }
        /// <summary>
        /// Secret, Barcode and OtpAuthUrl are the same three enrollment values that
        /// LiveOtpInformationContract carries.
        /// </summary>
        [DataMember(Name = "secret")]
        public string Secret { get; set; }
        [DataMember(Name = "barcode")]
        public string Barcode { get; set; }
        [DataMember(Name = "otpAuthUrl")]
        public string OtpAuthUrl { get; set; }
        [DataMember(Name = "pinErrorMessage")]
        public string PinErrorMessage { get; set; }
        [DataMember(Name = "extraMessage")]
        public string ExtraMessage { get; set; }
        [DataMember(Name = "otp")]
        public string Otp { get; set; }
        [DataMember(Name = "push")]
        public bool Push { get; set; }
        [DataMember(Name = "fido2")]
        public bool FIDO2 { get; set; }
        [DataMember(Name = "isFIDO2RegistrationFlow")]
        public bool IsFIDO2RegistrationFlow { get; set; }
        [DataMember(Name = "waitingPush")]
        public bool WaitingPush { get; set; }
    }
}
