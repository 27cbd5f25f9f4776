using System;

namespace Velvarel.Core.Seda
{
    /// <summary>
    /// Keeps an item registered with a <see cref="CancelingStageAsyncEventHandler{T}"/> until disposed: while registered,
    /// canceling the handler cancels the item.
    /// </summary>
    /// <typeparam name="T">the type of the registered item</typeparam>
    public sealed class CancellationScope<T> : IDisposable
    {
        private readonly Action<object> release;

        internal CancellationScope(T item, Action<object> release)
        {
            Item = item;
            this.release = release;
        }

        public T Item { get; private set; }

        /// <summary>
        /// Disposing more than once is harmless, because removing an absent key does nothing.
        /// </summary>
        public void Dispose()
        {
            release(this);
        }
    }
}
