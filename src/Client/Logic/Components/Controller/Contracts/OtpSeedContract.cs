using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Answer of the OTP seed calls; Type is "Totp", "Push", "Radius" or "Fido2". A TOTP seed
    /// without Secret means the user is enrolled already and only the code is asked.
    /// </summary>
    [DataContract]
    public class OtpSeedContract
    {
        [DataMember(Name = "type")]
        public string Type { get; set; }
        [DataMember(Name = "message")]
        public string Message { get; set; }
        [DataMember(Name = "secret")]
        public string Secret { get; set; }
        [DataMember(Name = "barcode")]
        public string Barcode { get; set; }
        [DataMember(Name = "otpAuthUrl")]
        public string OtpAuthUrl { get; set; }
        [DataMember(Name = "timeout")]
        public int Timeout { get; set; }
        [DataMember(Name = "sendPassword")]
        public bool SendPassword { get; set; }
        [DataMember(Name = "state")]
        public string State { get; set; }
        [DataMember(Name = "fido2Options")]
        public string Fido2Options { get; set; }
        [DataMember(Name = "fido2Registration")]
        public bool Fido2Registration { get; set; }
    }
}
