using System;
using System.Collections.Generic;
using Velvarel.Core.Asynchronous;

namespace Velvarel.Control.Client.Pipeline
{
    /// <summary>
    /// A composite event that wraps a collection of individual IDeferredEvents.
    /// Useful when a single state transition must transition multiple things at once.
    /// </summary>
    internal class CompositeDeferredEvent : IDeferredEvent
    {
        private IEnumerable<IDeferredEvent> eventsToDispatch;

        public CompositeDeferredEvent(IEnumerable<IDeferredEvent> eventsToDispatch)
        {
            // Stores the sequence itself, not a copy, so it is enumerated afresh on every dispatch
            // and later changes to it show up.
            this.eventsToDispatch = eventsToDispatch;
        }

        internal IEnumerable<IDeferredEvent> EventsToDispatch
        {
            get { return this.eventsToDispatch; }
        }

        public void Dispatch()
        {
            Async.Execute(this.DispatchEventsAsync);
        }

        public IAsyncResult BeginDispatch(AsyncCallback callback, object state)
        {
            return Async.BeginExecute(this.DispatchEventsAsync, callback, state);
        }

        public void EndDispatch(IAsyncResult completionToken)
        {
            Async.EndExecute(completionToken);
        }

        private IEnumerator<IAsyncResult> DispatchEventsAsync(Async outer)
        {
            // Events run strictly one after another, and each is ended before the next begins. An
            // empty sequence completes at once.
            foreach (var dispatch in this.eventsToDispatch)
            {
                // Give the calling thread back to the threadpool
                yield return dispatch.BeginDispatch(outer.Callback, outer.AsyncState);

                try
                {
                    // Cancellation of one event is swallowed so the rest still run. Any other
                    // exception ends the loop and skips the remaining events.
                    dispatch.EndDispatch(outer.DequeueAsyncResult());
                }
                catch (OperationCanceledException)
                {
                    // Ignore since we don't have a way to cancel this. Currently all implementations of IDeferredEvent
                    // ignore the completion token anyway.
                }
            }
        }
    }
}
