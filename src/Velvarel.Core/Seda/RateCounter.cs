/*
 * Counts events into windows of at least one second, timed by a stopwatch started at construction,
 * and turns each closed window into a rate and a running peak. Every member takes the same lock,
 * and Current, Peak and Add first close any finished window, so readings and additions see windows
 * closed in order.
 */
using System;
using System.Diagnostics;

namespace Velvarel.Core.Seda
{
    /// <summary>
    /// Measures a rate (e.g. bytes per second) over windows of about a second.
    /// </summary>
    public sealed class RateCounter
    {
        private readonly object lockObject = new object();
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();
        private double windowStart;
        private long windowCount;
        private double current;
        private double peak;

        /// <summary>The rate over the last full window.</summary>
        public double Current
        {
            get
            {
                lock (lockObject)
                {
                    Roll();
                    return current;
                }
            }
        }

        /// <summary>The highest rate since the last <see cref="ResetPeak"/>.</summary>
        public double Peak
        {
            get
            {
                lock (lockObject)
                {
                    Roll();
                    return peak;
                }
            }
        }

        public void Add(long count)
        {
            lock (lockObject)
            {
                Roll();
                windowCount += count;
            }
        }

        public void ResetPeak()
        {
            lock (lockObject)
            {
                // Sets the peak without rolling first, so the peak restarts from the rate of the
                // last window already closed.
                peak = current;
            }
        }

        private void Roll()
        {
            // A window closes only when a member is called, so after an idle gap its count is
            // spread over the whole gap.
            var elapsed = stopwatch.Elapsed.TotalSeconds - windowStart;
            if (elapsed < 1)
            {
                return;
            }

            // The rate divides by the real elapsed time rather than one second: 3000 counted over
            // 1.5 s gives 2000, and the next window starts where this one ended.
            current = windowCount / elapsed;
            peak = Math.Max(peak, current);
            windowStart += elapsed;
            windowCount = 0;
        }
    }
}
