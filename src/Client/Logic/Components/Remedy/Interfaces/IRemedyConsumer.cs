using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.Remedy.Interfaces
{
    /// <summary>
    /// Takes the remedies a gateway asks for (RemedyDisplayMessage, RemedyOtp, RemedyEnterPassword,
    /// RemedyReason). Called on control-channel reader threads, so it must only enqueue.
    /// </summary>
    public interface IRemedyConsumer
    {
        void ConsumeRemedy(string siteName, string gatewayName, IControlChannelAction remedy);
    }
}
