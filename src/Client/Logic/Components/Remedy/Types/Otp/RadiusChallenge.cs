namespace Shared.Client.Logic.Components.Remedy.Types.Otp
{
    /// <summary>
    /// A RADIUS challenge: State goes back with the answer.
    /// </summary>
    public class RadiusChallenge : IOtpSeed
    {
        public string Message { get; set; }
        public string State { get; set; }
    }
}
