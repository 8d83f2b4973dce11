namespace Shared.Client.Logic.Components.Remedy.Types.Otp
{
    public class RadiusChallenge : IOtpSeed
    {
        public string State { get; set; }
    }
}
