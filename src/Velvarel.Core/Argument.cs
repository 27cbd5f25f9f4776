/*
 * Guard helpers that throw ArgumentNullException for a null value, or ArgumentOutOfRangeException
 * for an int outside an inclusive range, passing the caller's parameter name.
 */
using System;

namespace Velvarel.Core
{
    /// <summary>
    /// Argument checks that throw the matching ArgumentException.
    /// </summary>
    public static class Argument
    {
        public static void ThrowIfNull(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        public static void ThrowIfOutOfRange(int value, int min, int max, string name)
        {
            // Both bounds are allowed: with 1 and 10, both 1 and 10 pass, while 0 and 11 throw.
            if (value < min || value > max)
            {
                throw new ArgumentOutOfRangeException(name, value, string.Format("Must be between {0} and {1}", min, max));
            }
        }
    }
}
