/*
 * Point in time, in seconds since a process-wide start taken from UtcNow when the static field is
 * initialized. Subtracting or adding two Time values gives a TimePassed, and doubles convert to
 * Time implicitly.
 */
using System;

namespace Shared.Base.Types
{
    public struct Time
    {
        /// <summary>
        /// Shared by all instances, so values from GetTimeInSecondsSinceStart are comparable; for
        /// example, two calls 2.5 s apart differ by 2.5.
        /// </summary>
        private static readonly DateTime StartTime = DateTime.UtcNow;

        internal readonly double SecondsSinceStart;

        private Time(double secondsSinceStart = 1)
        {
            SecondsSinceStart = secondsSinceStart;
        }

        public override string ToString()
        {
            return $"[time:{SecondsSinceStart}]";
        }

        public static Time GetTimeInSecondsSinceStart()
        {
            return new Time((DateTime.UtcNow - StartTime).TotalSeconds);
        }

        /// <summary>
        /// Advances by exactly one second, e.g. 3.0 becomes 4.0.
        /// </summary>
        public static Time operator ++(Time currentTime)
        {
            return new Time(currentTime.SecondsSinceStart + 1);
        }

        public static implicit operator Time(double seconds)
        {
            return new Time((float) seconds);
        }

        public static TimePassed operator +(Time lhs, Time rhs)
        {
            return (TimePassed) (lhs.SecondsSinceStart + rhs.SecondsSinceStart);
        }

        public static TimePassed operator -(Time lhs, Time rhs)
        {
            // Gives the elapsed span, e.g. 12.0 minus 10.5 is a TimePassed of 1.5 s.
            return (TimePassed) (lhs.SecondsSinceStart - rhs.SecondsSinceStart);
        }

        public static bool operator >=(Time lhs, Time rhs)
        {
            return lhs.SecondsSinceStart >= rhs.SecondsSinceStart;
        }

        public static bool operator <=(Time lhs, Time rhs)
        {
            return lhs.SecondsSinceStart <= rhs.SecondsSinceStart;
        }
    }
}
