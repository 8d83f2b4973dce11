using System;
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveOtpActionContract : LiveRemedyActionContract
    {
        public LiveOtpActionContract(string message, string extraErrorMessage, bool push, bool fido2, bool showSuccessfulCheck)
        {
        }
        public override string Type => "otpAction";
        [DataMember(Name = "pin")]
        public string Pin { get; set; }
    }
}
