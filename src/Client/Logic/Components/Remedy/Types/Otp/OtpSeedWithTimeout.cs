namespace Shared.Client.Logic.Components.Remedy.Types.Otp
{
    /// <summary>
    /// A second factor the controller waits for: Timeout is in seconds.
    /// </summary>
    public class OtpSeedWithTimeout : IOtpSeed
    {
        public string Message { get; set; }
        public int Timeout { get; set; }
    }
}
