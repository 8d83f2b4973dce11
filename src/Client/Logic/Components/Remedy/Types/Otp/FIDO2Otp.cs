namespace Shared.Client.Logic.Components.Remedy.Types.Otp
{
    public class FIDO2Otp : IOtpSeed
    {
    }
}
