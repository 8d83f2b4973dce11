namespace Shared.Client.Logic.Components.Remedy.Types
{
    public class OtpRequestInformation
    {
        public RemedyProperties RemedyProperties { get; set; }
        public bool SendPassword { get; set; }
        public string Otp { get; set; }
        public string State { get; set; }
        public bool Push { get; set; }
        public bool FIDO2 { get; set; }
    }
}
