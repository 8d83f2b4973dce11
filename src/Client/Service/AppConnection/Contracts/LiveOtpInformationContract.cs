/*
 * Shows OTP enrollment data as an action: it builds on LiveSystemInformationContract, overrides
 * the type to otpInformation, and adds the secret, barcode and auth URL.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
    [DataContract]
    public class LiveOtpInformationContract : LiveSystemInformationContract
    {
        public override string Type => "otpInformation";
        [DataMember(Name = "secret")]
        public string Secret { get; set; }
        [DataMember(Name = "barcode")]
        public string Barcode { get; set; }
        [DataMember(Name = "otpAuthUrl")]
        public string OtpAuthUrl { get; set; }
    }
}
