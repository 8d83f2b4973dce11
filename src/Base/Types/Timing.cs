/*
 * Stopwatch that records UtcNow at construction and at Stop. DiffString formats the gap in seconds
 * rounded to two decimals, e.g. 1.234 s gives "1.23".
 */
using System;

namespace Shared.Base.Types
{
    public class Timing
    {
        private readonly DateTime _start;
        /// <summary>
        /// Stays default(DateTime) until Stop is called, so call Stop before DiffString.
        /// </summary>
        private DateTime _end;

        public Timing()
        {
            _start = DateTime.UtcNow;
        }

        public void Stop()
        {
            _end = DateTime.UtcNow;
        }

        public string DiffString()
        {
            return TimeDiffString(_start, _end);
        }

        private static double TimeDiff(DateTime start, DateTime now)
        {
            return Math.Round((now - start).TotalSeconds, 2);
        }

        private static string TimeDiffString(DateTime start, DateTime now)
        {
            return $"{TimeDiff(start, now):0.00}";
        }
    }
}
