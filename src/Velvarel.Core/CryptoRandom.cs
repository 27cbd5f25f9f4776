using System;
using System.Security.Cryptography;

namespace Velvarel.Core
{
    /// <summary>
    /// Provides mechanisms for generating random numbers based on a cryptographically strong (and slow) random number generator.
    /// </summary>
    /// <remarks>
    /// <para>This is a much slower random number generator than the default because a cryptographic algorithm is used. However, due to
    /// the cryptographic algorithm, it is much less subject to uniformity issues that plague random bytes generated with the default
    /// random number generator.</para>
    /// <para>This class is based on discussions on StackOverflow at http://stackoverflow.com/questions/144555/uniformly-distributed-random-integers.
    /// It can be used in place of <see cref="System.Random">Random instances</see>.</para>
    /// </remarks>
    public class CryptoRandom : Random
    {
        private readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();

        public CryptoRandom()
        {
        }

        /// <summary>
        /// The seed is ignored, so no sequence can be reproduced.
        /// </summary>
        public CryptoRandom(int ignoredSeed)
        {
        }

        public override int Next()
        {
            byte[] bytes = new byte[4];
            this.rng.GetBytes(bytes);
            // Clearing the sign bit keeps the result non-negative, from 0 through int.MaxValue.
            return BitConverter.ToInt32(bytes, 0) & int.MaxValue;
        }

        public override int Next(int maxValue)
        {
            if (maxValue < 0)
            {
                throw new ArgumentOutOfRangeException("maxValue");
            }

            return this.Next(0, maxValue);
        }

        public override int Next(int minValue, int maxValue)
        {
            if (minValue > maxValue)
            {
                throw new ArgumentOutOfRangeException("minValue");
            }

            if (minValue == maxValue)
            {
                return minValue;
            }

            // The range is held in a long because int.MinValue to int.MaxValue spans more than
            // int.MaxValue.
            long range = (long)maxValue - minValue;
            byte[] bytes;
            uint value;
            long max;
            long remainder;

            do
            {
                bytes = new Byte[4];
                this.rng.GetBytes(bytes);
                value = BitConverter.ToUInt32(bytes, 0);

                // Values at or above the largest multiple of range below 2^32 are drawn again, so
                // every residue is equally likely. For range 3, 2^32 % 3 is 1, so only
                // uint.MaxValue is rejected.
                max = (1 + (long)uint.MaxValue);
                remainder = max % range;
            } while (value >= max - remainder);

            // value % range is below range, so the sum stays below maxValue and fits in an int.
            return (int)(minValue + (value % range));
        }

        public override double NextDouble()
        {
            byte[] bytes = new byte[4];
            this.rng.GetBytes(bytes);

            uint uIntValue = BitConverter.ToUInt32(bytes, 0);
            // Dividing by 2^32 keeps the result in [0, 1).
            return uIntValue / 4.294967296E9d;
        }

        public override void NextBytes(byte[] buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }

            this.rng.GetBytes(buffer);
        }
    }
}
