namespace Velvarel.Core
{
    /// <summary>
    /// A token bucket that grants each consumer, in turn, all the tokens it asked for once the bucket holds them (or
    /// is full); a grant larger than the bucket holds is paid off before the next.
    /// </summary>
    public class GreedyTokenBucket : TokenBucketBase
    {
        public GreedyTokenBucket(long tokensPerSecond, long burstSize)
            : base(tokensPerSecond, burstSize)
        {
        }

        protected override int Grant(int count, double available, int waitCount)
        {
            // The cap at Capacity lets a request larger than the bucket go through once the bucket
            // is full. For example, 5000 asked of a 1000 token bucket is granted when 1000 are
            // available.
            return available >= System.Math.Min(count, Capacity) ? count : 0;
        }
    }
}
