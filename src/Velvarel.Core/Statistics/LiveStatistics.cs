namespace Velvarel.Core.Statistics
{
    /// <summary>
    /// A simple statistical model for a list of live data points.
    /// <para />
    /// Not intended for offline statistical analysis.
    /// </summary>
    public class LiveStatistics
    {
        private double varianceM2; // Variance times the sample size minus 1. Used to compute the variance using the Welford's online method.

        private uint weight;
        private double alpha; // Exponential smoothing factor.

        /// <summary>
        /// Creates a new LiveStatistics instance tracking
        /// the minimum, maximum, count of samples (a.k.a., count), and
        /// average (and optionally a weighted average) of <code>ulong</code>
        /// or <code>long</code> values.
        /// </summary>
        /// <param name="weight">The weight for the weighted average.</param>
        public LiveStatistics(uint weight = 0)
        {
            Guard = new object();
            Weight = weight;
            Reset();
        }

        public ulong Count { get; private set; }

        public double Min { get; private set; }

        /// <summary>
        /// Gets the maximum value recorded in this object.
        /// <para />
        /// If ulong was cast to long when inserted as a data point,
        /// the user must ensure the appropriate cast (from long to ulong)
        /// on this value when it's retrieved.
        /// </summary>
        public double Max { get; private set; }

        /// <summary>
        /// Gets the average (or weighted average) of the values recorded in this object.
        /// The weighted average is only computed when weight was specified.
        /// <para />
        /// If ulong was cast to long when inserted as a data point,
        /// the user must ensure the appropriate cast (from long to ulong)
        /// on this value when it's retrieved.
        /// </summary>
        public double Average { get; private set; }

        public uint Weight
        {
            get
            {
                return weight;
            }

            set
            {
                var oldWeight = weight;

                lock (Guard)
                {
                    weight = value;
                    alpha = 2.0 / (weight + 1);
                }

                if (weight != oldWeight)
                {
                    Reset(); // changing weight means the underlying average calculation changed.
                }
            }
        }

        public double Deviation
        {
            get
            {
                lock (Guard)
                {
                    return GetDeviation();
                }
            }
        }

        protected internal object Guard { get; private set; }

        /// <summary>
        /// Adds a data point to this object.
        /// </summary>
        /// <param name="dataPoint">The data point to record. Needs to be a valid number.</param>
        /// <exception cref="System.ArgumentException">Thrown if a data point is not a number or is infinity.</exception>
        public virtual void Record(double dataPoint)
        {
            if (double.IsNaN(dataPoint) || double.IsInfinity(dataPoint))
            {
                throw new System.ArgumentException("Data point is not a number or is infinity");
            }

            lock (Guard)
            {
                ++Count;

                Min = System.Math.Min(dataPoint, Min);
                Max = System.Math.Max(dataPoint, Max);

                double delta = dataPoint - Average; // Needs to re-compute the variance.

                if (weight > 0 && Count > weight)
                {
                    // Weighted average is different from computing the average the normal way and needs to be calculated separately (http://www.oanda.com/education/technical/exponential-moving-average).
                    Average = dataPoint * alpha + Average * (1 - alpha);
                }
                else
                {
                    Average += (delta / Count); // Always update the average the normal way (that's so darn convenient for computing the aggregate statistics).
                }

                varianceM2 += delta * (dataPoint - Average);
            }
        }

        /// <summary>
        /// Resets all of the values to 0.
        /// </summary>
        public virtual void Reset()
        {
            lock (Guard)
            {
                Count = 0;
                Min = System.Double.MaxValue;
                Max = 0;
                Average = 0;
                varianceM2 = 0;
            }
        }

        public void ResetMin()
        {
            Min = System.Double.MaxValue;
        }

        public void ResetMax()
        {
            Max = 0;
        }

        /// <summary>
        /// Gets the percentile of the specified data type placed on a normal distribution curve.
        /// </summary>
        /// <remarks>
        /// Note that the function only computes the upper 5%, median, and lower 95% percentile --
        /// for specific bucket types.
        /// </remarks>
        /// <param name="percent">The percentage cutoff to use.</param>
        /// <returns>The value within the specified percent.</returns>
        /// <exception cref="System.NotImplementedException">Thrown when the function cannot compute the specified percentile.</exception>
        public double GetPercentile(uint percent)
        {
            lock (Guard)
            {
                switch (percent)
                {
                    case 5:
                        {
                            double upper = Average - 2 * GetDeviation();
                            return (upper > Min) ? upper : Min;
                        }
                    case 50:
                        return Average;
                    case 95:
                        {
                            double lower = Average + 2 * GetDeviation();
                            return (lower < Max) ? lower : Max;
                        }
                    default:
                        throw new System.NotImplementedException("only 5th, 50th and 95th percentiles supported");
                }
            }
        }

        public override string ToString()
        {
            return System.String.Format("min={0:F}, {1}={2:F}, dev={3:F}, max={4:F}, count={5}", Min, weight > 0 ? "wavg" : "avg", Average, Deviation, Max, Count);
        }

        private double GetDeviation()
        {
            // Compute the variance from the 2nd moment and convert to a standard deviation.
            return System.Math.Sqrt(varianceM2 / ((Count > 1) ? Count - 1 : 1));
        }
    }
}
