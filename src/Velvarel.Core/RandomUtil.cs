using System;

namespace Velvarel.Core
{
    /// <summary>
    /// Helpers for drawing random numbers from a <see cref="Random"/>.
    /// </summary>
    public static class RandomUtil
    {
        /// <summary>
        /// Returns a uniformly distributed value at least 0 and less than <paramref name="maxValue"/>.
        /// </summary>
        public static ulong NextUlong(Random random, ulong maxValue)
        {
            if (maxValue == 0)
                throw new ArgumentOutOfRangeException("maxValue");

            byte[] bytes = new byte[8];
            // limit is a multiple of maxValue, so every remainder is equally likely; for 10, limit
            // is 18446744073709551610 and only the top five values are redrawn.
            ulong limit = ulong.MaxValue - (ulong.MaxValue % maxValue);
            ulong value;
            do
            {
                random.NextBytes(bytes);
                value = BitConverter.ToUInt64(bytes, 0);
            }
            while (value >= limit);

            return value % maxValue;
        }
    }
}
