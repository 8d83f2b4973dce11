/*
 * Handle for a pending request result; out T makes it covariant.
 */
namespace Shared.Client.Logic.Components.ControlChannel
{
    public interface IControlChannelRequestHandler<out T>
    {
        T GetResult();
        bool ResultCollected();
        void WaitForResult();
    }
}
