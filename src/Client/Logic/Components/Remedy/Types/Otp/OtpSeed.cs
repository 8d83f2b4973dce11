namespace Shared.Client.Logic.Components.Remedy.Types.Otp
{
    /// <summary>
    /// A TOTP seed to enrol: Secret (base32), Barcode (base64 PNG or empty) and OtpAuthUrl
    /// (otpauth://totp/...). Without a Secret the user is already enrolled and only the code is
    /// asked for.
    /// </summary>
    public class OtpSeed : IOtpSeed
    {
        public string Message { get; set; }
        public string Secret { get; set; }
        public string Barcode { get; set; }
        public string OtpAuthUrl { get; set; }
    }
}
