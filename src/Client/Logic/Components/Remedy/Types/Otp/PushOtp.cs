namespace Shared.Client.Logic.Components.Remedy.Types.Otp
{
    /// <summary>
    /// Push approval. With SendPassword the provider's password is sent instead of a code.
    /// </summary>
    public class PushOtp : OtpSeedWithTimeout
    {
        public bool SendPassword { get; set; }
    }
}
