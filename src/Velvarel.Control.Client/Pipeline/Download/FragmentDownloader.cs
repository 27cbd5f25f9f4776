/*
 * Downloads each fragment job in a batch from its host and streams the response through a SHA-1
 * hash, a progress monitor and the stage's throttle into the fragment's local stream, then checks
 * the byte count and the hash. HandleEventsAsync handles jobs one at a time. It marks each job
 * started, runs DownloadFragmentAsync as a nested asynchronous iterator, and maps the outcome onto
 * the job as success, cancellation, not-found or connection failure. A success can ask for the
 * session to be cancelled through the stage's cancel token. Any event the job returns is
 * dispatched before the next job begins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using log4net;
using Velvarel.Core;
using Velvarel.Core.Asynchronous;
using Velvarel.Core.Seda;
using Velvarel.Core.Exceptions;
using Velvarel.Core.IO;
using Velvarel.Core.Log;
using FS = Velvarel.Core.FS;
using Velvarel.Core.Rest;

namespace Velvarel.Control.Client.Pipeline.Download
{
    internal class FragmentDownloader : CancelingStageAsyncEventHandler<FragmentDownloadJob>
    {
        private static readonly ILog log = log4net.LogManager.GetLogger(typeof(FragmentDownloader));

        /// <summary>
        /// When set, this client replaces the per-fragment NodeClient; because it is static, it
        /// applies to every instance of the handler.
        /// </summary>
        internal static INodeClient AlternateNodeClient { get; set; }

        /// <summary>
        /// The hosting stage must implement IRateLimitedStage, or every throttle and counter call
        /// throws InvalidCastException.
        /// </summary>
        private IRateLimitedStage RateLimitedStage { get { return (IRateLimitedStage)Stage; } }

        protected override IEnumerator<IAsyncResult> HandleEventsAsync(Async outer, IEnumerable<FragmentDownloadJob> events)
        {
            foreach (var localFragJob in events)
            {
                if (IsCanceled)
                {
                    break;
                }

                // Only jobs in the Downloading state are fetched; others are skipped and are
                // logged only when debug logging is on.
                if (localFragJob.CurrentState != FragmentDownloadJob.State.Downloading)
                {
                    if (log.IsDebugEnabled)
                    {
                        log.DebugFormat("fragment [{0}] in state {1}, not downloading.", localFragJob.FullName, localFragJob.CurrentState);
                    }

                    continue;
                }

                // A fresh request ID per attempt is passed to BeginGetFragment and appears in
                // every log line for this download, so one attempt can be traced across logs.
                var requestId = Guid.NewGuid().ToString();
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("downloading fragment [{0}], ID {1}, from host {2} with request ID {3}...", localFragJob.FullName, localFragJob.LegacyId, localFragJob.Host, requestId);
                }

                // DownloadStarted runs before the asynchronous call, so the job is already started
                // when Succeeded or Failed is called on it.
                localFragJob.DownloadStarted();

                IDeferredEvent dispatch = null;
                // Only Succeeded sets this flag; the failure paths leave it false, so only a
                // successful download can cancel the session.
                var cancelSession = false;
                // In a scenario where the Service responds too quickly to the DMserver, which in turns causes
                // the DMServer to immediately cancel the reassembly job & download process, we can end up calling
                // 'DownloadSucceeded' without having called 'DownloadStarted'. That will cause an exception in
                // the 'TransitionTo' in BaseFragmentGetJob.DownlaodSucceeded' and we will return 'DownloadFailed'
                // instead of 'DownloadSucceeded'. I cannot figure out a way to replicate this, so
                // we are merely treating the exception as 'DownloadFailed'.
                yield return Async.BeginExecute(x => DownloadFragmentAsync(x, localFragJob, requestId), outer, null);
                try
                {
                    Async.EndExecute(outer.DequeueAsyncResult());

                    if (log.IsDebugEnabled)
                    {
                        log.DebugFormat("downloading fragment [{0}], ID {1}, from host {2} with request ID {3} succeeded.", localFragJob.FullName, localFragJob.LegacyId, localFragJob.Host, requestId);
                    }

                    // Succeeded both returns the event to dispatch and sets cancelSession; the
                    // session cancel itself waits until after the try/catch.
                    dispatch = localFragJob.Succeeded(out cancelSession);
                }
                catch (Exception ex)
                {
                    if (ex.IsFatal())
                    {
                        throw;
                    }

                    // A cancellation is recorded on the job without an exception flag, and
                    // continue skips both the session cancel and the dispatch below.
                    if (ex.IsCancelled())
                    {
                        localFragJob.Cancel(DownloadFragmentResult.CanceledSession, /*exceptionOccurred*/ false);
                        continue;
                    }

                    Velvarel.Core.Log.ExceptionLogger.DebugWithException(log, ex, "downloading fragment [{0}], ID {1}, from host {2} with request ID {3} failed", localFragJob.FullName,
                                                              localFragJob.LegacyId, localFragJob.Host, requestId);
                    // Any other non-fatal error counts as a connection failure unless it is a
                    // RestfulException with HTTP 404. For example, the IOException thrown for a
                    // size or hash mismatch gives FailedConnection, while a 404 response gives
                    // ConnectedButNotFound.
                    var downloadResult = DownloadFragmentResult.FailedConnection; // default to connection failure

                    var restEx = ex as RestfulException;
                    if (restEx != null && restEx.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        downloadResult = DownloadFragmentResult.ConnectedButNotFound;
                    }

                    dispatch = localFragJob.Failed(downloadResult, ex);
                }

                if (cancelSession)
                {
                    // The session is cancelled through the job's token before this job's own event
                    // is dispatched below.
                    Stage.Cancel(localFragJob.CancelToken);
                }

                if (dispatch != null)
                {
                    yield return dispatch.BeginDispatch(outer.Callback, null);
                    dispatch.EndDispatch(outer.DequeueAsyncResult());
                }
            }
        }

        private IEnumerator<IAsyncResult> DownloadFragmentAsync(Async outer, FragmentDownloadJob fragJob, string requestId)
        {
            // Without an alternate client, a new NodeClient is built for each fragment, pointed at
            // the job's host.
            INodeClient fragClient = AlternateNodeClient ?? new NodeClient(fragJob.Host);

            // Each fragment client gets its own random connection group value instead of sharing
            // one across downloads.
            fragClient.ConnectionGroup = OverlayId.Random().ToString();

            using (var restfulScope = RegisterRestfulOperation(fragClient))
            {
                yield return fragClient.BeginGetFragment(fragJob.LegacyId, fragJob.ParentJob.DownloadReason, requestId, outer.Callback, fragJob.FullName);
                using (var hashAlgorithm = CryptoUtil.CreateSHA1ForLargeBuffers())
                {
                    using (Stream fragmentRemoteStream = fragClient.EndGetFragment(outer.DequeueAsyncResult()))
                    {
                        // The job can be cancelled while the request is outstanding; this check
                        // stops the download before any bytes are copied.
                        if (fragJob.CurrentState == FragmentDownloadJob.State.Cancelled)
                        {
                            throw new OperationCanceledException("job cancelled before download began");
                        }

                        // Reads pull through the throttle, then the monitor, then the hash, then
                        // the response, so every byte written locally has passed through the hash.
                        // The monitor is given ownership of the hash stream.
                        using (var hashRemoteStream = new HashStream(fragmentRemoteStream, hashAlgorithm, CryptoStreamMode.Read, /*bufferSize*/ 8192))
                        using (var monitoredRemoteStream = new MonitoredReadStream(hashRemoteStream, fragJob.BytesDownloaded, /*ownsUnderlyingStream*/ true))
                        using (var throttledStream = RateLimitedStage.CreateThrottledStream(monitoredRemoteStream, false))
                        using (var fragmentLocalStream = fragJob.GetFragmentStream(FS.FileAccess.Write))
                        using (var streamScope = RegisterStream(fragmentLocalStream))
                        {
                            yield return Async<long>.BeginExecute(x => throttledStream.CopyToAsync(x, fragmentLocalStream), outer, null);
                            try
                            {
                                var bytesCopied = Async<long>.EndExecute(outer.DequeueAsyncResult());
                                // A body of the wrong length fails even if the hash might match.
                                // Example: Size 4096 with 4000 bytes copied throws an IOException,
                                // which HandleEventsAsync records as FailedConnection.
                                if (bytesCopied != fragJob.Size)
                                {
                                    throw new System.IO.IOException(string.Format("expected {0} bytes, but received {1}", fragJob.Size, bytesCopied));
                                }

                                RateLimitedStage.IncrementSucceededCount();
                            }
                            catch (Exception ex)
                            {
                                if (ex.IsFatal())
                                {
                                    throw;
                                }

                                // This path decides whether to count a cancellation from the
                                // fragment job's own state, where the file reassembler checks the
                                // handler's IsCanceled.
                                if (fragJob.CurrentState == FragmentDownloadJob.State.Cancelled)
                                {
                                    RateLimitedStage.IncrementCancelledCount();
                                }
                                else
                                {
                                    RateLimitedStage.IncrementFailedCount();
                                }

                                throw;
                            }
                        }
                    }

                    // The comparison runs after the stream chain has been disposed. A mismatch
                    // throws an IOException, which HandleEventsAsync records as FailedConnection.
                    if (new HashId(hashAlgorithm.Hash, HashId.ID_TYPE.PLAIN) != fragJob.Hash)
                    {
                        if (log.IsDebugEnabled)
                        {
                            log.DebugFormat("fragment {1} hash mismatch:{0}  computed: {2}{0}  expected: {3}",
                                            Environment.NewLine, fragJob.FullName,
                                            Util.ByteArrayToString(hashAlgorithm.Hash),
                                            Util.ByteArrayToString(fragJob.Hash.GetBytes()));
                        }

                        throw new System.IO.IOException("hash of received stream does not match fragment ID");
                    }
                }
            }
        }
    }
}
