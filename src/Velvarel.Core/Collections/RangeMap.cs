using System.Collections.Generic;

namespace Velvarel.Core.Collections
{
    /// <summary>
    /// Maps ranges of keys to values: each key starts a range that runs up to the next key,
    /// and the last range runs to the end of the key space.
    /// </summary>
    public class RangeMap<TKey, TValue> : SortedList<TKey, TValue>
    {
        /// <summary>
        /// The value of the range that holds the key.
        /// </summary>
        public TValue FindRange(TKey key)
        {
            TKey begin;
            TValue value;
            FindRange(key, out begin, out value);
            return value;
        }

        /// <summary>
        /// Finds the range that holds the key: its first key and its value.
        /// </summary>
        public void FindRange(TKey key, out TKey begin, out TValue value)
        {
            // Finds the greatest key at or below the given one. A key below the first key lies in
            // no range and throws.
            int index = FindIndex(key, true);
            if (index < 0)
                throw new KeyNotFoundException(string.Format("No range holds {0}.", key));

            begin = Keys[index];
            value = Values[index];
        }

        /// <summary>
        /// The entries whose keys lie from <paramref name="first"/> to <paramref name="last"/>, both included, in key order.
        /// </summary>
        public IEnumerable<KeyValuePair<TKey, TValue>> GetBetween(TKey first, TKey last)
        {
            // Starts at the first key at or above first, so a range that begins before first is
            // left out even if it covers first.
            for (int index = FindIndex(first, false); index < Count && Comparer.Compare(Keys[index], last) <= 0; ++index)
                yield return new KeyValuePair<TKey, TValue>(Keys[index], Values[index]);
        }

        // The index of the last key at or below the given key (or -1), or else of the first key at or above it (or Count).
        private int FindIndex(TKey key, bool atOrBelow)
        {
            int low = 0;
            int high = Count - 1;
            while (low <= high)
            {
                // Written this way so that low + high cannot overflow.
                int middle = low + (high - low) / 2;
                int comparison = Comparer.Compare(Keys[middle], key);
                if (comparison == 0)
                    return middle;

                if (comparison < 0)
                    low = middle + 1;
                else
                    high = middle - 1;
            }

            // When the loop ends without a match, high is one below low. With keys 10, 20, 30 and
            // key 25, high points at 20 and low at 30. With key 5 they are -1 and 0, and with key
            // 35 they are 2 and Count.
            return atOrBelow ? high : low;
        }
    }
}
