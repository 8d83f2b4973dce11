namespace Shared.Client.Logic.Components.Remedy.Types.Otp
{
    /// <summary>
    /// What the controller answers when a second factor is set up: the kind is the class.
    /// </summary>
    public interface IOtpSeed
    {
        string Message { get; }
    }
}
