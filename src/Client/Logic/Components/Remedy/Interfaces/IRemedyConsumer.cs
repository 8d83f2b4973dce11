using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.Remedy.Interfaces
{
    /// <summary>
    /// Outcome of one remedy request: true once the answer was accepted (new claims token or
    /// reason claim in place, message acknowledged), false when the user cancelled or the request
    /// could not be shown.
    /// </summary>
    public delegate void RemedyCompleted(bool success);

    /// <summary>
    /// Takes remedy requests from gateways. Callable from any thread; returns at once.
    /// </summary>
    public interface IRemedyConsumer
    {
        /// <summary>
        /// remedy is a RemedyDisplayMessage, RemedyOtp, RemedyEnterPassword or RemedyReason; other
        /// kinds complete with false at once. The same remedy asked by several gateways while it is
        /// open shows one prompt, and every caller's onCompleted (may be null) runs once, on the
        /// logic thread, with the shared outcome.
        /// </summary>
        void ConsumeRemedy(string siteName, string gatewayName, IControlChannelAction remedy, RemedyCompleted onCompleted);
    }
}
