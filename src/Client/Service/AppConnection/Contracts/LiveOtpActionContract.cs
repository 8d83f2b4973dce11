/*
 * Remedy action asking for a one-time password again; the constructor sets the message, extra
 * error text, push and FIDO2 flags, and success check, and the UI returns the code in Pin.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveOtpActionContract : LiveRemedyActionContract
    {
        /// <summary>
        /// Pin is not a parameter, so it stays null until the answer fills it.
        /// </summary>
        public LiveOtpActionContract(string message, string extraErrorMessage, bool push, bool fido2, bool showSuccessfulCheck) : base(message)
        {
            ExtraErrorMessage = extraErrorMessage;
            Push = push;
            FIDO2 = fido2;
            ShowSuccessfulCheck = showSuccessfulCheck;
        }
        public override string Type => "otp";
        [DataMember(Name = "extraErrorMessage")]
        public string ExtraErrorMessage { get; set; }
        [DataMember(Name = "push")]
        public bool Push { get; set; }
        [DataMember(Name = "fido2")]
        public bool FIDO2 { get; set; }
        [DataMember(Name = "pin")]
        public string Pin { get; set; }
    }
}
