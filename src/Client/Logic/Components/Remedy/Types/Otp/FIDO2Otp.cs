namespace Shared.Client.Logic.Components.Remedy.Types.Otp
{
    /// <summary>
    /// A FIDO2 challenge: Options is the JSON challenge, IsRegistration a first registration.
    /// </summary>
    public class FIDO2Otp : OtpSeedWithTimeout
    {
        public string Options { get; set; }
        public bool IsRegistration { get; set; }
    }
}
