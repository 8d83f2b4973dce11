namespace Shared.Client.Logic.Components.Remedy.Types.Otp
{
    public class PushOtp : IOtpSeed
    {
        public bool SendPassword { get; set; }
    }
}
