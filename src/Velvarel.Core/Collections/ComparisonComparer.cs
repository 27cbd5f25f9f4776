using System;
using System.Collections.Generic;

namespace Velvarel.Core.Collections
{
    /// <summary>
    /// An <see cref="IComparer{T}"/> that compares with a <see cref="Comparison{T}"/>.
    /// </summary>
    public class ComparisonComparer<T> : IComparer<T>
    {
        private readonly Comparison<T> comparison;

        /// <summary>
        /// The delegate is stored as given, so a null delegate fails only when Compare is first
        /// called.
        /// </summary>
        public ComparisonComparer(Comparison<T> comparison)
        {
            this.comparison = comparison;
        }

        public int Compare(T x, T y)
        {
            return this.comparison(x, y);
        }
    }
}
