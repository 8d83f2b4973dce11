/*
 * State for signing out. Each Process tick hands the work to BusinessLogic.ProcessDisconnecting,
 * and LoggingInState is the only state it accepts next.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    /// <summary>
    /// Signs out: tunnels closed, tokens dropped; sign-in follows.
    /// </summary>
    internal class DisconnectingState : InternalState
    {
        public DisconnectingState(BusinessLogic businessLogic) : base(businessLogic, ConnectionStatus.Disconnecting)
        {
        }

        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is LoggingInState;
        }

        public override void Process(Time currentTime)
        {
            BusinessLogic.ProcessDisconnecting();
        }
    }
}
