/*
 * Each tick first runs the sub-logic, then decides the status from the connected-sites result and
 * the connecting window. ResetTimeout, called from another thread, reopens that window. The lock
 * keeps that reset and the status decision from interleaving.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;

namespace Shared.Client.Logic
{
    /// <summary>
    /// Signed in. The status stays Connecting until every site is connected or the connecting
    /// time-out runs out; then it follows how many sites are connected. Only disconnecting may
    /// follow.
    /// </summary>
    internal class LoggedInState : InternalState
    {
        /// <summary>
        /// Guards the timeout, the _connecting flag and ConnectionStatus between Process and
        /// ResetTimeout.
        /// </summary>
        private readonly object _lock = new object();
        private Timeout _connectingTimeout;
        /// <summary>
        /// Once this is false, only ResetTimeout sets it to true again.
        /// </summary>
        private bool _connecting = true;

        public LoggedInState(BusinessLogic businessLogic, int connectingStatusTimeout) : base(businessLogic, ConnectionStatus.Connecting)
        {
            _connectingTimeout = new Timeout(connectingStatusTimeout);
        }

        /// <summary>
        /// Called from other threads: opens the connecting window again.
        /// </summary>
        public void ResetTimeout(int connectingStatusTimeout)
        {
            lock (_lock)
            {
                _connectingTimeout = new Timeout(connectingStatusTimeout);
                _connecting = true;
                ConnectionStatus = ConnectionStatus.Connecting;
            }
        }

        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is DisconnectingState;
        }

        public override void Process(Time currentTime)
        {
            try
            {
                BusinessLogic.ProcessSubLogic(currentTime);
            }
            catch (ApiVersionIncompatibleException e)
            {
                // An incompatible API version is only logged; the status update below still runs
                // on the same tick.
                Log.Error("Incompatible API version: " + e.Message);
            }

            // This is read outside the lock, so only the decision below is serialized with
            // ResetTimeout.
            var sites = BusinessLogic.GetConnectedSites();
            lock (_lock)
            {
                if (sites == BusinessLogic.ConnectedSitesStatus.All || _connectingTimeout.HasTimedOut(currentTime))
                {
                    _connecting = false;
                }

                // Example: if the window closes while two of three sites are up, sites is
                // Partially and the status becomes PartiallyConnected. If sites is All, the window
                // closes at once and the status becomes Connected.
                var status = _connecting ? ConnectionStatus.Connecting
                    : sites == BusinessLogic.ConnectedSitesStatus.All ? ConnectionStatus.Connected
                    : sites == BusinessLogic.ConnectedSitesStatus.Partially ? ConnectionStatus.PartiallyConnected
                    : ConnectionStatus.NoneConnected;
                if (status == ConnectionStatus)
                {
                    // Nothing changed, so no refresh is sent.
                    return;
                }

                ConnectionStatus = status;
            }

            // This runs outside the lock, and only after the status has changed.
            BusinessLogic.RefreshConnectionStatus();
        }
    }
}
