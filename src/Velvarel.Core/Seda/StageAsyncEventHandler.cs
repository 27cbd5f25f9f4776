using System;
using System.Collections.Generic;
using Velvarel.Core.Asynchronous;

namespace Velvarel.Core.Seda
{
    /// <summary>
    /// Handles the events of a <see cref="Stage{T}"/> asynchronously.
    /// </summary>
    /// <typeparam name="T">the type of event handled</typeparam>
    public abstract class StageAsyncEventHandler<T> : StageEventHandler<T>
        where T : Event
    {
        /// <summary>
        /// Returns an iterator of pending asynchronous operations for one batch; outer is the Async
        /// instance that runs it.
        /// </summary>
        protected internal abstract IEnumerator<IAsyncResult> HandleEventsAsync(Async outer, IEnumerable<T> events);

        /// <summary>
        /// Sealed, so subclasses implement only HandleEventsAsync and every batch goes through
        /// Async.Execute.
        /// </summary>
        protected internal sealed override void HandleEvents(IEnumerable<T> events)
        {
            Async.Execute(outer => HandleEventsAsync(outer, events));
        }
    }
}
