using System;
using System.Diagnostics;

namespace Shared
{
    /// <summary>
    /// Time stamps finer than DateTime.Now: the wall clock read at the last Reset plus the time a
    /// Stopwatch has measured since then.
    /// </summary>
    public static class Watch
    {
        private static readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private static DateTime _start = DateTime.Now;

        public static DateTime Now
        {
            get
            {
                lock (_stopwatch)
                {
                    return _start.AddTicks(_stopwatch.Elapsed.Ticks);
                }
            }
        }

        /// <summary>
        /// Takes the wall clock again, so drift between the two clocks is dropped.
        /// </summary>
        public static void Reset()
        {
            lock (_stopwatch)
            {
                _start = DateTime.Now;
                _stopwatch.Restart();
            }
        }
    }
}
