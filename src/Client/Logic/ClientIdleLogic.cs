/*
 * Checks idle seconds against a limit that is read afresh on every Process call, so a changed
 * controller limit takes effect on the next tick. Once fired, the instance stays silent for good.
 */
using System;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic
{
    /// <summary>
    /// Fires OnTrigger once, when the system idle time (seconds) reaches the controller's
    /// inactivity limit (minutes; 0 turns the check off).
    /// </summary>
    public class ClientIdleLogic : IClientIdleLogic
    {
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly Func<int> _inactivityTimeoutMinutes;
        /// <summary>
        /// Nothing resets this flag, so firing again needs a new instance.
        /// </summary>
        private bool _triggered;

        public event Action OnTrigger;

        public ClientIdleLogic(ISystemInformationProvider systemInformationProvider, Func<int> inactivityTimeoutMinutes)
        {
            _systemInformationProvider = systemInformationProvider;
            _inactivityTimeoutMinutes = inactivityTimeoutMinutes;
        }

        public void Process(Time currentTime)
        {
            var limitMinutes = _inactivityTimeoutMinutes();
            if (_triggered || limitMinutes <= 0)
            {
                return;
            }

            var idleSeconds = _systemInformationProvider.SystemIdleTime;
            // The limit is in minutes and idle time in seconds. For example, a 15-minute limit
            // fires at 900 idle seconds, while 899 returns here.
            if (idleSeconds < limitMinutes * 60)
            {
                return;
            }

            Log.Info($"System idle for {idleSeconds} s, limit {limitMinutes} min.");
            _triggered = true;
            OnTrigger?.Invoke();
        }
    }
}
