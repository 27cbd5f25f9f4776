/*
 * Accumulates the elapsed times of repeated trials as a running total, count, minimum and maximum,
 * and reports zero for the minimum, maximum and average until a trial has been added.
 */
using System;

namespace Velvarel.Core
{
    public class TimeTracker
    {
        private static readonly TimeSpan zeroTime = TimeSpan.FromTicks(0);

        private TimeSpan totalTime;
        private uint trialCount;
        private TimeSpan minimumTime;
        private TimeSpan maximumTime;

        public TimeTracker()
        {
            // Sentinels: the first AddTrial replaces both, because any elapsed value is at most
            // MaxValue and at least MinValue.
            minimumTime = TimeSpan.MaxValue;
            maximumTime = TimeSpan.MinValue;
        }

        /// <summary>
        /// Copies another tracker's total, count and extremes, giving an independent snapshot.
        /// </summary>
        public TimeTracker(TimeTracker other)
        {
            totalTime = other.totalTime;
            trialCount = other.trialCount;
            minimumTime = other.minimumTime;
            maximumTime = other.maximumTime;
        }

        public TimeSpan Minimum
        {
            get
            {
                // A uint cannot be negative, so this catches only zero trials, when the sentinels
                // would otherwise be returned.
                if (trialCount <= 0)
                {
                    return zeroTime;
                }

                return minimumTime;
            }
        }

        public TimeSpan Maximum
        {
            get
            {
                if (trialCount <= 0)
                {
                    return zeroTime;
                }

                return maximumTime;
            }
        }

        public TimeSpan Average
        {
            get
            {
                if (trialCount <= 0)
                {
                    return zeroTime;
                }

                // Integer tick division truncates: a total of 10 ticks over 3 trials gives 3
                // ticks.
                return TimeSpan.FromTicks(totalTime.Ticks / (long)trialCount);
            }
        }

        public uint Trials
        {
            get { return trialCount; }
        }

        public void AddTrial(TimeSpan elapsed)
        {
            if (elapsed < minimumTime)
            {
                minimumTime = elapsed;
            }

            if (elapsed > maximumTime)
            {
                maximumTime = elapsed;
            }

            totalTime += elapsed;
            trialCount++;
        }
    }
}
