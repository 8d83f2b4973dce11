/*
 * State during sign-in. Each tick runs BusinessLogic.ProcessLoggingIn and logs an incompatible API
 * version instead of letting it escape. LoggedInState is the only state it accepts next.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;

namespace Shared.Client.Logic
{
    /// <summary>
    /// Runs the sign-in wizard; only the signed-in state may follow.
    /// </summary>
    internal class LoggingInState : InternalState
    {
        public LoggingInState(BusinessLogic businessLogic) : base(businessLogic, ConnectionStatus.NotLoggedIn)
        {
        }

        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is LoggedInState;
        }

        public override void Process(Time currentTime)
        {
            try
            {
                BusinessLogic.ProcessLoggingIn(currentTime);
            }
            catch (ApiVersionIncompatibleException e)
            {
                // Other exceptions are not caught here and reach the caller of Process.
                Log.Error("Incompatible API version: " + e.Message);
            }
        }
    }
}
