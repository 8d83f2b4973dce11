using Shared.Base.Types;

namespace Shared.Client
{
    /// <summary>
    /// Timing of the logic. LogicTimeout is the pause between two ticks of the logic loop in
    /// milliseconds; ConnectingStatusTimeout (how long the status stays "connecting" after sign-in)
    /// and ConnectionTimeout (connects and requests) are in seconds.
    /// </summary>
    public class TimeoutSettings
    {
        public int LogicTimeout { get; set; } = 200;
        public int ConnectingStatusTimeout { get; set; } = 30;
        public int ConnectionTimeout { get; set; } = 10;

        /// <summary>
        /// A retry timeout that starts at 2 seconds and doubles up to a minute.
        /// </summary>
        public static TimeoutIncreasing CreateBackoffTimeout()
        {
            return new TimeoutIncreasing(2, 60);
        }
    }
}
