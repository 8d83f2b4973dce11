using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Remedy.Types.Otp
{
    public class OtpSeedWithTimeout : IOtpSeed
    {
        public int Timeout { get; set; }
    }
}
