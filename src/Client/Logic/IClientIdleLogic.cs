using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    public interface IClientIdleLogic
    {
        event System.Action OnTrigger;
        void Process(Time currentTime);
    }
}
