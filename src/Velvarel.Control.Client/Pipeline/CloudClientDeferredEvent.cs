/*
 * Wraps a begin/end pair for a cloud request as a deferred event. Dispatching it runs the request,
 * then dispatches whatever follow-up event the end delegate returns. Both steps run inside one
 * Async operation, so blocking and callback-based callers take the same path. Cancellation at
 * either step ends dispatch quietly.
 */
namespace Velvarel.Control.Client.Pipeline
{
    using System;

    using Core.Asynchronous;

    internal class CloudClientDeferredEvent : IDeferredEvent
    {
        private readonly Func<AsyncCallback, object, IAsyncResult> beginCloudRequest;
        private readonly Func<IAsyncResult, IDeferredEvent> endCloudRequest;

        public CloudClientDeferredEvent(Func<AsyncCallback, object, IAsyncResult> beginCloudRequest, Func<IAsyncResult, IDeferredEvent> endCloudRequest)
        {
            this.beginCloudRequest = beginCloudRequest;
            this.endCloudRequest = endCloudRequest;
        }

        public void Dispatch()
        {
            // Blocks until the request and any follow-up event finish, since no callback is given.
            EndDispatch(BeginDispatch(null, null));
        }

        public IAsyncResult BeginDispatch(AsyncCallback callback, object state)
        {
            return Async.BeginExecute(DispatchEventsAsync, callback, state, null);
        }

        public void EndDispatch(IAsyncResult completionToken)
        {
            Async.EndExecute(completionToken);
        }

        private System.Collections.Generic.IEnumerator<IAsyncResult> DispatchEventsAsync(Async outer)
        {
            // Passing the outer callback and state makes the request's completion resume this
            // iterator, whose result is then taken with DequeueAsyncResult.
            yield return beginCloudRequest(outer.Callback, outer.AsyncState);

            IDeferredEvent nextEvent = null;
            try
            {
                nextEvent = this.endCloudRequest(outer.DequeueAsyncResult());
            }
            catch (OperationCanceledException)
            {
                // Suppress OperationCanceledException and return a null deferred event, which will be ignored anyway.
            }

            // A null follow-up, including one left by cancellation, finishes dispatch after the
            // request alone.
            if (nextEvent != null)
            {
                yield return nextEvent.BeginDispatch(outer.Callback, outer.AsyncState);

                try
                {
                    nextEvent.EndDispatch(outer.DequeueAsyncResult());
                }
                catch (OperationCanceledException)
                {
                    // Suppress OperationCanceledException.
                }
            }
        }
    }
}
