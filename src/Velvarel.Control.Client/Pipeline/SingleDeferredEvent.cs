using System;
using System.Threading;
using Velvarel.Core.Seda;

namespace Velvarel.Control.Client.Pipeline
{
    /// <summary>
    /// An implementation of IDeferredEvent that specifies one event.
    /// </summary>
    /// <typeparam name="T">The type of the event.</typeparam>
    internal class SingleDeferredEvent<T> : IDeferredEvent where T : Event
    {
        /// <summary>
        /// Holds one event and its target stage until dispatch is asked for. Each Dispatch or
        /// BeginDispatch call enqueues the same event instance again.
        /// </summary>
        private Stage<T> dispatchStage;
        private T eventToDispatch;

        /// <summary>
        /// Initializes a new instance of the <see cref="SingleDeferredEvent&lt;T&gt;" /> class.
        /// </summary>
        /// <param name="dispatchStage">The dispatch stage.</param>
        /// <param name="eventToDispatch">The event to dispatch.</param>
        public SingleDeferredEvent(Stage<T> dispatchStage, T eventToDispatch)
        {
            this.dispatchStage = dispatchStage;
            this.eventToDispatch = eventToDispatch;
        }

        /// <summary>
        /// Dispatches the specified events.
        /// </summary>
        public void Dispatch()
        {
            // No timeout is given, so the caller may wait indefinitely if the stage does not
            // accept the event.
            dispatchStage.EnqueueBlocking(eventToDispatch, Timeout.Infinite);
        }

        /// <summary>
        /// Dispatches the specified events asynchronously.
        /// </summary>
        /// <param name="callback">The callback when the dispatch completes.</param>
        /// <param name="state">The state to pass to the callback.</param>
        /// <returns></returns>
        public IAsyncResult BeginDispatch(AsyncCallback callback, object state)
        {
            return dispatchStage.BeginEnqueueBlocking(eventToDispatch, callback, state);
        }

        /// <summary>
        /// Completes the asynchronous dispatch operation.
        /// </summary>
        /// <param name="completionToken">The completion token.</param>
        public void EndDispatch(IAsyncResult completionToken)
        {
            // Must be given the token returned by BeginDispatch on this same stage.
            dispatchStage.EndEnqueueBlocking(completionToken);
        }
    }
}
