/*
 * Checks when TimeoutIncreasing and Timeout report a timeout as the time passed to them moves
 * forward, including the buffer, the behaviour overrides and Reset.
 */
using System;
using Shared.Base.Types;
using Xunit;

namespace Shared.Tests.Base
{
    public class TimeoutTests
    {
        [Fact]
        public void IncreasingTimeoutDoublesUpToItsThreshold()
        {
            var timeout = new TimeoutIncreasing(2, 10);
            Time now = 0.0;
            Assert.False(timeout.HasTimedOut(now));
            // With a start of 2 and a threshold of 10, each interval doubles until it reaches the
            // cap: 2, 4, 8, then 10 every time, each counted from the moment the last one fired
            // (2, 6, 14, 24, 34).
            var intervals = new[] { 2, 4, 8, 10, 10 };
            foreach (var interval in intervals)
            {
                // Half a unit before the interval ends, it still does not fire.
                Assert.False(timeout.HasTimedOut(now + (TimePassed)(interval - 0.5)));
                now = now + (TimePassed)interval;
                Assert.True(timeout.HasTimedOut(now));
            }
        }

        [Fact]
        public void IncreasingTimeoutRefusesAThresholdBelowTheTimeout()
        {
            // A start above the threshold is refused.
            Assert.Throws<InvalidOperationException>(() => new TimeoutIncreasing(10, 2));
        }

        [Fact]
        public void BehaviourDecidesWhetherTheTimeoutFires()
        {
            var timeout = new Timeout(5);
            Assert.False(timeout.HasTimedOut(1.0));
            Assert.False(timeout.HasTimedOut(5.0));
            Assert.True(timeout.HasTimedOut(6.0));
            // After firing at 6, time 10 does not fire, so counting starts again from the firing
            // time.
            Assert.False(timeout.HasTimedOut(10.0));

            // The buffer of 3 postpones the next firing: 13 stays quiet and 14 fires.
            timeout.AddTimeoutBuffer(3);
            Assert.False(timeout.HasTimedOut(13.0));
            Assert.True(timeout.HasTimedOut(14.0));

            timeout.TimeoutBehavior = Timeout.Behavior.Inactive;
            // Right after firing at 14, a normal check would be quiet, yet Inactive reports true.
            Assert.True(timeout.HasTimedOut(14.0));
            timeout.TimeoutBehavior = Timeout.Behavior.ForceNeverTimeout;
            Assert.False(timeout.HasTimedOut(1000.0));

            // After Reset the forced behaviour no longer holds: 1000 is quiet and 1005, five
            // later, fires.
            timeout.Reset();
            Assert.False(timeout.HasTimedOut(1000.0));
            Assert.True(timeout.HasTimedOut(1005.0));
        }
    }
}
