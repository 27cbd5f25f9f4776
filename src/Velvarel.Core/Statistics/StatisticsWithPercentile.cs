using System.Collections.Generic;

namespace Velvarel.Core.Statistics
{
    /// <summary>
    /// LiveStatistics that also compute percentiles.
    /// </summary>
    public class StatisticsWithPercentile : LiveStatistics
    {
        private List<double> samples = new List<double>();

        /// <summary>
        /// Creates a new LiveStatistics instance tracking
        /// the minimum, maximum, count of samples (a.k.a., count), and
        /// average (and optionally a weighted average) of <code>ulong</code>
        /// or <code>long</code> values.
        /// </summary>
        public StatisticsWithPercentile() : base(0)
        {
        }

        public override void Record(double value)
        {
            lock (Guard)
            {
                base.Record(value);
                samples.Add(value);
            }
        }

        public override void Reset()
        {
            lock (Guard)
            {
                base.Reset();
                samples.Clear();
            }
        }

        public double Percentile(double percentile)
        {
            lock (Guard)
            {
                samples.Sort();

                var rank = percentile * (samples.Count - 1);
                var idx = (int)rank;
                var weight = rank - idx;

                if (idx + 1 < samples.Count)
                {
                    return samples[idx] * (1.0 - weight) + samples[idx + 1] * (weight);
                }
                else
                {
                    return samples[idx];
                }
            }
        }
    }
}
