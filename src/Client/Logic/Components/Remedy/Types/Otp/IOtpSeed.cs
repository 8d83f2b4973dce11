namespace Shared.Client.Logic.Components.Remedy.Types.Otp
{
    public interface IOtpSeed
    {
    }
}
