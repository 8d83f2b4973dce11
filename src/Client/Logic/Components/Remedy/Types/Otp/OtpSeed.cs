namespace Shared.Client.Logic.Components.Remedy.Types.Otp
{
    /// <summary>
    /// TOTP enrolment data; without a Secret the user is already enrolled.
    /// </summary>
    public class OtpSeed : IOtpSeed
    {
        public string Message { get; set; }
        public string Secret { get; set; }
        public string Barcode { get; set; }
        public string OtpAuthUrl { get; set; }
    }
}
