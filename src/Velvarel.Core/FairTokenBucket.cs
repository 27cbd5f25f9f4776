using System;

namespace Velvarel.Core
{
    /// <summary>
    /// A token bucket that shares its tokens evenly among the waiting consumers: a consumer may be granted fewer tokens
    /// than it asked for, and asks again for the rest. No grant is smaller than a slice of the bucket, one of
    /// numberOfBuckets.
    /// </summary>
    public class FairTokenBucket : TokenBucketBase
    {
        private readonly int numberOfBuckets;

        public FairTokenBucket(long tokensPerSecond, long burstSize, int numberOfBuckets)
            : base(tokensPerSecond, burstSize)
        {
            this.numberOfBuckets = numberOfBuckets;
        }

        protected override int Grant(int count, double available, int waitCount)
        {
            // Take capacity 1000 and 4 buckets. A request for 300 needs at least 250 available,
            // and a request for 100 needs only 100. Max(1, ...) keeps the minimum positive when
            // there are more buckets than tokens.
            var minimum = Math.Min(count, Math.Max(1, Capacity / numberOfBuckets));
            if (available < minimum)
            {
                return 0;
            }

            // Otherwise the grant is an even share of available / waitCount, raised to the minimum
            // and capped at count.
            return (int)Math.Min(count, Math.Max(minimum, (long)(available / waitCount)));
        }
    }
}
