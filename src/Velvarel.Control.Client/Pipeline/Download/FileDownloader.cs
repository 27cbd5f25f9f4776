/*
 * Handles a batch of fetch-and-download jobs one after another as a stage handler written as an
 * async iterator. Each yield hands back a pending IAsyncResult, and the handler resumes once
 * outer's callback fires. For each job it requests the file's item metadata from the job's cloud
 * client, then passes the result to the job's FetchSucceeded or FetchFailed. If the job returns a
 * follow-up event, the handler dispatches it and waits for it before taking the next job.
 */
using System;
using System.Collections.Generic;
using Velvarel.Control.Client.Model;
using Velvarel.Core;
using Velvarel.Core.Asynchronous;
using Velvarel.Core.Log;
using Velvarel.Core.Seda;
using log4net;

namespace Velvarel.Control.Client.Pipeline.Download
{
    /// <summary>
    /// Handles file fetch and download jobs.
    /// </summary>
    internal class FileDownloader : CancelingStageAsyncEventHandler<FileFetchAndDownloadJob>
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(FileDownloader));

        protected override IEnumerator<IAsyncResult> HandleEventsAsync(Async outer, IEnumerable<FileFetchAndDownloadJob> events)
        {
            foreach (FileFetchAndDownloadJob evt in events)
            {
                // Cancellation is checked only between jobs, so an in-flight fetch finishes and
                // the rest of the batch is dropped.
                if (IsCanceled) break;

                ICloudControlClient cloudClient = evt.Client;

                // The registration token travels as the async state and is disposed in the finally
                // block whether the metadata call succeeds or throws.
                var token = RegisterRestfulOperation(cloudClient);
                // Requests block metadata only, without contents or deleted items.
                yield return cloudClient.BeginGetItemMetadata(evt.FolderId, evt.FilePath, includeBlocks: true, includeDeleted: false, includeContents: false, callback: outer.Callback, state: token.Item.Token);

                IDeferredEvent next = null;
                try
                {
                    ItemMetadata item = cloudClient.EndGetItemMetadata(outer.DequeueAsyncResult());
                    next = evt.FetchSucceeded(item);
                }
                catch (Exception e)
                {
                    // Fatal exceptions escape the handler; any other error becomes the job's fetch
                    // failure.
                    if (e.IsFatal()) throw;

                    ExceptionLogger.WarnWithException(log, e, "caught exception when trying to retrieve metadata for file '{0}' in folder {1}", evt.FilePath, evt.FolderId);
                    next = evt.FetchFailed(e);
                }
                finally
                {
                    token.Dispose();
                }

                // The job returns null when it has already ended or is no longer fetching, so
                // there is nothing to dispatch.
                if (next == null) continue;

                // Waiting for this dispatch before the loop continues keeps the jobs of one batch
                // strictly sequential.
                yield return next.BeginDispatch(callback: outer.Callback, state: null);
                next.EndDispatch(outer.DequeueAsyncResult());
            }
        }
    }
}
