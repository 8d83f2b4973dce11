/*
 * Gateway logic contract: callers drive it by passing the current Time to Process, adjust its
 * timeout, force reconnects and Dispose it.
 */
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Gateway.Interfaces
{
    public interface IGatewayLogic
    {
        LogicStatus Status { get; }
        string GatewayName { get; }
        void AddTimeoutBuffer(int timeout);
        void ChangeTimeoutBehavior(Timeout.Behavior behavior);
        void ForceReconnect();
        void Dispose();
        void Process(Time currentTime);
    }
}
