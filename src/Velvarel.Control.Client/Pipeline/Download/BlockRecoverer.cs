/*
 * Handles each batch of block recovery jobs by asking the job's cloud client for the next block to
 * recover, then dispatching the event the job builds from the outcome. The handler is an iterator:
 * each yielded begin call is completed by the outer driver, and the matching End call reads the
 * dequeued result. Jobs run one at a time, so a job's dispatch finishes before the next request
 * starts.
 */
using System;
using System.Collections.Generic;
using Velvarel.Control.Client.Model;
using Velvarel.Core;
using Velvarel.Core.Asynchronous;
using Velvarel.Core.Log;
using Velvarel.Core.Protocol;
using Velvarel.Core.Rest;
using Velvarel.Core.Seda;
using Velvarel.Core.Utility;

namespace Velvarel.Control.Client.Pipeline.Download
{
    internal class BlockRecoverer : CancelingStageAsyncEventHandler<BlockRecoveryJob>
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(BlockRecoverer));

        protected override IEnumerator<IAsyncResult> HandleEventsAsync(Async outer, IEnumerable<BlockRecoveryJob> events)
        {
            foreach (BlockRecoveryJob @event in events)
            {
                // Once canceled, the remaining jobs in the batch get no request and no event.
                if (IsCanceled)
                {
                    break;
                }

                var cloudClient = @event.CloudClient;
                BlockRecoveryResponse response = null;
                IDeferredEvent deferredEvent = null;

                // The registration covers only the REST call and ends before the event is
                // dispatched.
                using (RegisterRestfulOperation((IRestfulClient)cloudClient))
                {
                    yield return cloudClient.BeginGetNextPessimisticRecoveryBlock(outer.Callback, null);

                    try
                    {
                        response = cloudClient.EndGetNextPessimisticRecoveryBlock(outer.DequeueAsyncResult());
                        // A null response means no block is available, which is reported as a
                        // separate outcome from a failure.
                        if (response == null)
                        {
                            deferredEvent = @event.RecoveryNotAvailable();
                        }
                        else
                        {
                            Log.InfoFormat("recovering {0} fragments in block {1}", response.FragmentPositions.Count, response.BlockId);
                            deferredEvent = @event.RecoveryInitSucceeded(response);
                        }
                    }
                    catch (System.Exception e)
                    {
                        // Fatal exceptions escape the handler; any other error becomes a failure
                        // event so the job still gets an outcome.
                        if (ExceptionUtil.IsFatal(e))
                        {
                            throw;
                        }

                        ExceptionLogger.ErrorWithException(Log, e, "Failed to retrieve and initialize block for recovery");
                        deferredEvent = @event.RecoveryInitFailed(e);
                    }
                }

                if (deferredEvent != null)
                {
                    // Dispatch runs outside the try, so errors raised while dispatching are not
                    // turned into failure events.
                    yield return deferredEvent.BeginDispatch(outer.Callback, null);
                    deferredEvent.EndDispatch(outer.DequeueAsyncResult());
                }
            }
        }
    }
}
