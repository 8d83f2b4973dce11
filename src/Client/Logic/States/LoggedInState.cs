using System;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    internal class LoggedInState : InternalState
    {
        public LoggedInState(BusinessLogic businessLogic, int connectingStatusTimeout) : base(businessLogic, ConnectionStatus.Connecting)
        {
        }
        public void ResetTimeout(int connectingStatusTimeout)
        {
            throw new NotImplementedException();
        }
        protected override bool IsValidTransition(IInternalState newState)
        {
            throw new NotImplementedException();
        }
        public override void Process(Time currentTime)
        {
            throw new NotImplementedException();
        }
    }
}
