namespace Shared.Client.Logic.Components.Remedy.Types
{
    /// <summary>
    /// An OTP answer to a remedy, sent to the controller. ToString leaves out the code.
    /// </summary>
    public class OtpRequestInformation
    {
        public RemedyProperties RemedyProperties { get; set; }
        public bool SendPassword { get; set; }
        public string Otp { get; set; }
        public string State { get; set; }
        public bool Push { get; set; }
        public bool FIDO2 { get; set; }
        public int Timeout { get; set; }

        public override string ToString()
        {
            return $"RemedyProperties: {RemedyProperties}, State: {State}, Push: {Push}, FIDO2: {FIDO2}, SendPassword: {SendPassword}, Timeout: {Timeout}";
        }
    }
}
