using System;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    internal class LoggingInState : InternalState
    {
        public LoggingInState(BusinessLogic businessLogic) : base(businessLogic, ConnectionStatus.NotLoggedIn)
        {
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
