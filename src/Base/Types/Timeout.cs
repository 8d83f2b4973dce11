/*
 * Timeout records when a waiting period started (ErrorTime) and reports, on each HasTimedOut call
 * with the current Time, whether the configured span plus any added buffer has elapsed. The
 * Behavior value overrides the check: Inactive reports a timeout on every call, and
 * ForceNeverTimeout never does. After each reported timeout the start point moves to the current
 * time, so the span starts again. TimeoutIncreasing doubles its span after each timeout up to a
 * threshold. TimePassed is the seconds-based span type used for all of these durations.
 */
using System;
using System.Threading;

namespace Shared.Base.Types
{
    public class Timeout
    {
        protected readonly TimePassed NormalTimeout;
        private readonly Behavior _defaultBehavior;
        /// <summary>
        /// Null until the first check or ActivateTimeout, so the first HasTimedOut call only starts
        /// the clock.
        /// </summary>
        protected Time? ErrorTime = null;
        private bool _forceTimeout;

        public Behavior TimeoutBehavior { get; set; }

        private TimePassed _addedTime = 0.0;

        public Timeout(TimePassed timeout, Behavior timeoutBehavior = Behavior.Normal)
        {
            NormalTimeout = timeout;
            _defaultBehavior = timeoutBehavior;

            TimeoutBehavior = timeoutBehavior;
        }

        /// <summary>
        /// Sets an explicit start point and behavior; Reset later restores the behavior given to
        /// the constructor.
        /// </summary>
        public void ActivateTimeout(Time newTime, Behavior behavior = Behavior.Normal)
        {
            TimeoutBehavior = behavior;
            this.ErrorTime = newTime;
        }

        public virtual bool HasTimedOut(Time newTime)
        {
            // Example: a NormalTimeout of 5 with a buffer of 2 waits 7 seconds.
            TimePassed timeoutTime = NormalTimeout + _addedTime;
            return CheckTimeout(newTime, timeoutTime);
        }

        protected bool CheckTimeout(Time newTime, TimePassed timeout)
        {
            if (TimeoutBehavior == Behavior.Inactive)
            {
                return true;
            }

            if (TimeoutBehavior == Behavior.ForceNeverTimeout)
            {
                return false;
            }

            return InternalHasTimedOut(newTime, timeout);
        }

        private bool InternalHasTimedOut(Time newTime, TimePassed timeout)
        {
            bool timedOut = false;
            // Example with a span of 5: a first call at t=10 stores 10 and returns false, and a
            // call at t=15 returns true and restarts the span from 15.
            if (!ErrorTime.HasValue)
            {
                this.ErrorTime = newTime;
            }

            if (_forceTimeout || newTime - ErrorTime >= timeout)
            {
                _forceTimeout = false;
                timedOut = true;
                this.ErrorTime = newTime;
            }

            return timedOut;
        }

        public void Reset()
        {
            TimeoutBehavior = _defaultBehavior;
            _addedTime = 0.0;
            ErrorTime = null;
        }

        /// <summary>
        /// Replaces any earlier buffer rather than adding to it; Reset sets it back to zero.
        /// </summary>
        public void AddTimeoutBuffer(TimePassed addedTime)
        {
            _addedTime = addedTime;
        }

        public enum Behavior
        {
            Inactive,
            Normal,
            ForceNeverTimeout,
        }
    }

    public class TimeoutIncreasing : Timeout
    {
        private readonly TimePassed _threshold;
        private TimePassed _currentTimeout;

        public TimeoutIncreasing(TimePassed timeout, TimePassed threshold, Behavior behavior = Behavior.Normal)
            : base(timeout, behavior)
        {
            _threshold = threshold;
            _currentTimeout = timeout;

            // Checked after the fields are assigned, so, for example, timeout 10 with threshold 5
            // fails construction.
            if (threshold < timeout)
            {
                throw new InvalidOperationException("Threshold cant be lower than timeout");
            }
        }

        /// <summary>
        /// Uses only its own growing span, so a buffer from AddTimeoutBuffer has no effect here.
        /// Example with timeout 2 and threshold 5: the spans run 2 s, then 4 s, then 5 s on every
        /// later check, because 8 is capped to 5. The base Reset does not restore _currentTimeout.
        /// </summary>
        public override bool HasTimedOut(Time newTime)
        {
            bool timedOut = CheckTimeout(newTime, _currentTimeout);
            if (timedOut)
            {
                if (_currentTimeout <= _threshold)
                {
                    _currentTimeout += _currentTimeout;
                    if (_currentTimeout > _threshold)
                    {
                        _currentTimeout = _threshold;
                    }
                }
            }

            return timedOut;
        }
    }

    /// <summary>
    /// Span of seconds that converts implicitly from double and can be added to a Time to give a
    /// later Time.
    /// </summary>
    public struct TimePassed
    {
        private readonly double _seconds;

        private TimePassed(double seconds)
        {
            _seconds = seconds;
        }

        public override string ToString()
        {
            return $"delta:{_seconds}";
        }

        public static TimePassed operator +(TimePassed start, TimePassed passed)
        {
            return (TimePassed)(start._seconds + passed._seconds);
        }

        public static Time operator +(Time start, TimePassed passed)
        {
            return (Time)(start.SecondsSinceStart + passed._seconds);
        }

        public static implicit operator TimePassed(double seconds)
        {
            return new TimePassed(seconds);
        }

        public static bool operator >=(TimePassed lhs, TimePassed rhs)
        {
            return lhs._seconds >= rhs._seconds;
        }

        public static bool operator <=(TimePassed lhs, TimePassed rhs)
        {
            return lhs._seconds <= rhs._seconds;
        }

        public static bool operator >(TimePassed lhs, TimePassed rhs)
        {
            return lhs._seconds > rhs._seconds;
        }

        public static bool operator <(TimePassed lhs, TimePassed rhs)
        {
            return lhs._seconds < rhs._seconds;
        }
    }
}
