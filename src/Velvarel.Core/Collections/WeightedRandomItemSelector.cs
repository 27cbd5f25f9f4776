using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Velvarel.Core.Collections
{
    /// <summary>
    /// Provides a mechanism for selecting an item from an initial set with a relative probability of selection specified for each
    /// unique item in the input set.
    /// </summary>
    /// <typeparam name="T">The type of items to select from.</typeparam>
    public class WeightedRandomItemSelector<T>
    {
        private readonly CryptoRandom random = new CryptoRandom();

        /// <summary>
        /// Each entry holds its item plus the sum of all weights up to and including it. Totals
        /// therefore never decrease along the list, which BinarySearch requires.
        /// </summary>
        private readonly List<ItemAndTotal<T>> items;
        private readonly ulong runningTotal;

        /// <summary>
        /// Initializes a new instance of a <see cref="WeightedRandomItemSelector&lt;T&gt;"/> - this instance can then be used to
        /// select items from the set with the probabilities defined by the item weights.
        /// </summary>
        /// <param name="weightedItems">The set of items to select from and for which weights should be retrieved.</param>
        /// <param name="weightRetriever">The function that takes an input item and returns a weight for that item.</param>
        /// <param name="expectedCount">The number of items expected in the array (usually for optimization purposes).</param>
        /// <exception cref="ArgumentException">The <paramref name="weightedItems"/> fails to provide any items for selection.</exception>
        /// <example>
        /// <code>
        /// <![CDATA[
        /// WeightedRandomItemSelector<SomeType> selector = new WeightedRandomItemSelector<SomeType>(items, item => item.Weight);
        /// ]]>
        /// </code>
        /// </example>
        public WeightedRandomItemSelector(IEnumerable<T> weightedItems, Func<T, uint> weightRetriever, int expectedCount = 0)
        {
            // expectedCount only presizes the list; a negative value makes the List constructor
            // throw.
            this.items = new List<ItemAndTotal<T>>(expectedCount);

            // The sequence is enumerated once and weightRetriever runs once per item, in order.
            // Weights 2, 0, 3 give running totals 2, 2, 5.
            foreach (var item in weightedItems)
            {
                this.runningTotal += weightRetriever(item);
                this.items.Add(new ItemAndTotal<T>() { Item = item, RunningTotal = this.runningTotal });
            }

            // Checked after the loop because an arbitrary sequence can't be counted without
            // enumerating it.
            if (this.items.Count == 0)
            {
                throw new ArgumentException("Can't select from an empty set. At least one item must be provided.", "weightedItems");
            }
        }

        /// <summary>
        /// Gets the number of items for which weights were retrieved during construction.
        /// </summary>
        public int ItemCount
        {
            get { return this.items.Count; }
        }

        /// <summary>
        /// Gets the collection of items on which this instance operates.
        /// </summary>
        public IEnumerable<T> Items
        {
            get { return this.items.Select(x => x.Item); }
        }

        /// <summary>
        /// Selects an item from the set of available items.
        /// </summary>
        /// <returns>An item picked from the set of available items based on the specified weights provided at construction.</returns>
        public T SelectItem()
        {
            return this.SelectItem(RandomUtil.NextUlong(this.random, this.runningTotal));
        }

        /// <summary>
        /// Picks the first item whose running total is at least value. With totals 2 and 5, values
        /// 0 to 2 pick the first item and 3 to 5 the second; 6 or more throws.
        /// </summary>
        internal T SelectItem(ulong value)
        {
            int index = this.items.BinarySearch(
                new ItemAndTotal<T>() { RunningTotal = value },
                new ComparisonComparer<ItemAndTotal<T>>((x, y) => x.RunningTotal.CompareTo(y.RunningTotal)));
            // On a miss, BinarySearch returns the complement of the index of the first larger
            // total.
            index = (index >= 0) ? index : ~index;

            if (index >= this.items.Count)
            {
                throw new ArgumentOutOfRangeException("value");
            }

            return this.items[index].Item;
        }

        [DebuggerDisplay("{this.RunningTotal}")]
        private struct ItemAndTotal<TItem>
        {
            public TItem Item { get; set; }

            public ulong RunningTotal { get; set; }
        }
    }
}
