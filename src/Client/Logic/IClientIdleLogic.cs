/*
 * Logic driven by Process with the current time; it raises OnTrigger.
 */
using Shared.Base.Types;

namespace Shared.Client.Logic
{
    public interface IClientIdleLogic
    {
        event System.Action OnTrigger;
        void Process(Time currentTime);
    }
}
