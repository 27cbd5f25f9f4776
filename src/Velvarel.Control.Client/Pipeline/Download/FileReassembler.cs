/*
 * Reassembles each file download job that is ready for it by joining its stored blocks in
 * block-number order into a new, randomly named file in the job's temp folder, hashing the bytes
 * with SHA-1 as they are written. HandleEventsAsync takes the batch one job at a time and runs
 * ReassembleFileAsync as a nested asynchronous iterator. It then turns the outcome into a deferred
 * event from the job, either success with the temp file name or failure with the exception, and
 * dispatches that event before starting the next job. Each block copy goes through the stage's
 * throttled stream and updates the stage's succeeded, cancelled or failed counter.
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

namespace Velvarel.Control.Client.Pipeline.Download
{
    internal class FileReassembler : CancelingStageAsyncEventHandler<FileDownloadJob>
    {
        private static readonly ILog log = log4net.LogManager.GetLogger(typeof(FileReassembler));

        /// <summary>
        /// The stage is cast on every access, so the hosting stage must implement IRateLimitedStage
        /// or each throttling and counter call below throws InvalidCastException.
        /// </summary>
        private IRateLimitedStage RateLimitedStage { get { return (IRateLimitedStage)Stage; } }

        protected override IEnumerator<IAsyncResult> HandleEventsAsync(Async outer, IEnumerable<FileDownloadJob> events)
        {
            foreach (var localFileJob in events) // careful about closures with foreach loops
            {
                // Cancellation is checked only between jobs, so a job that has already started
                // runs to success or failure before the loop checks again.
                if (IsCanceled)
                {
                    break;
                }

                // Jobs in any other state are skipped with a warning and produce no dispatch, so
                // an event for a job that has moved on does nothing.
                if (localFileJob.CurrentState != FileDownloadJob.State.Reassembling)
                {
                    FileReassembler.log.WarnFormat("file {0} in state {1}, not reassembling.", localFileJob.ShortName, localFileJob.CurrentState.ToString());
                    continue;
                }

                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("reassembling file {0}...", localFileJob.ShortName);
                }

                yield return Async<string>.BeginExecute(x => ReassembleFileAsync(x, localFileJob), outer, null);
                string tempFilePath;
                IDeferredEvent dispatch;
                try
                {
                    // EndExecute rethrows any exception raised inside ReassembleFileAsync, so a
                    // failed block copy lands in the catch below.
                    tempFilePath = Async<string>.EndExecute(outer.DequeueAsyncResult());
                    if (log.IsDebugEnabled)
                    {
                        log.DebugFormat("file {0} reassembly succeeded.", localFileJob.ShortName);
                    }

                    dispatch = localFileJob.ReassemblySucceeded(tempFilePath);
                }
                catch (Exception ex)
                {
                    log.WarnFormat("file {0} reassembly failed, error: {1}.", localFileJob.ShortName, ex);
                    // A fatal exception is rethrown and ends the whole batch before any failure
                    // event is dispatched; any other exception is absorbed here so the loop goes
                    // on to the next job.
                    dispatch = localFileJob.ReassemblyFailed(ex);

                    // don't let one file prevent the processing of other files.
                    if (ex.IsFatal())
                    {
                        throw;
                    }
                }

                // Either transition may return no event; otherwise the dispatch is awaited, so
                // events go out in the order the jobs were handled.
                if (dispatch != null)
                {
                    yield return dispatch.BeginDispatch(outer.Callback, null);
                    dispatch.EndDispatch(outer.DequeueAsyncResult());
                }
            }
        }

        private IEnumerator<IAsyncResult> ReassembleFileAsync(Async<string> outer, FileDownloadJob fileJob)
        {
            // One SHA-1 instance accumulates across every block, because all blocks are written
            // through the same HashStream.
            using (SHA1 fileHash = CryptoUtil.CreateSHA1ForLargeBuffers())
            {
                // A job with no downloaded blocks gets an empty list, which yields an empty temp
                // file rather than an error.
                List<BlockDownloadJob> blockJobs = fileJob.DownloadedBlocks ?? new List<BlockDownloadJob>();

                // the fragments are sorted within the blocks; not sorted amongst blocks:
                //          block #0:   fragments 1 thru 4, hold data; fragments 5 and 6 hold redundancy
                //          block #1:   fragments 1 thru 4, hold data; fragments 5 and 6 hold redundancy

                // sort the blocks in order to reassemble the file data:
                Comparison<BlockDownloadJob> blockComparison =
                    delegate(BlockDownloadJob left, BlockDownloadJob right)
                    {
                        return left.BlockNumber.CompareTo(right.BlockNumber);
                    };

                // List.Sort reorders the job's own DownloadedBlocks list in place when it is
                // non-null. Example: blocks stored as #2, #0, #1 are written as 0, 1, 2.
                blockJobs.Sort(blockComparison);

                string tempFileName = FS.Path.GetRandomFileName();
                string tempFilePath = FS.Path.Combine(fileJob.TempFolder, tempFileName);
                // FileMode.CreateNew makes the open throw if a file with the random name already
                // exists, instead of overwriting it. Writes flow from HashStream to FileStream.
                using (FileStream tempFileLocalStream = new FileStream(tempFilePath, FileMode.CreateNew,
                                                                       System.IO.FileAccess.Write, System.IO.FileShare.None,
                                                                       64 * 1024, /*useAsync*/ false))
                using (var tempFileScope = RegisterStream(tempFileLocalStream))
                using (HashStream tempFileHashStream = new HashStream(tempFileLocalStream, fileHash,
                                                                      CryptoStreamMode.Write, /*bufferSize*/ 8192))
                {
                    foreach (var blockJob in blockJobs)
                    {
                        // the block cache holds each block already decoded and decrypted by the block reassembler
                        Stream blockDataStream = FS.File.Open(blockJob.StoredPath, FS.FileMode.Open, FS.FileAccess.Read);

                        if (log.IsDebugEnabled)
                        {
                            log.DebugFormat("reassembling block [{0}]: {1:#,#} bytes.", blockJob.FullName, blockDataStream.Length);
                        }

                        using (var throttledStream = RateLimitedStage.CreateThrottledStream(blockDataStream, true))
                        {
                            yield return Async<long>.BeginExecute(x => throttledStream.CopyToAsync(x, tempFileHashStream), outer, null);
                            try
                            {
                                Async<long>.EndExecute(outer.DequeueAsyncResult());
                                // Counters are kept per block, not per file, so a file of three
                                // blocks adds three successes.
                                RateLimitedStage.IncrementSucceededCount();
                            }
                            catch (Exception ex)
                            {
                                if (ex.IsFatal())
                                {
                                    throw;
                                }

                                // A failed copy counts as cancelled if the handler has been
                                // canceled by then, otherwise as failed, and is rethrown in both
                                // cases so the whole file fails.
                                if (IsCanceled)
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
                }

                // Only the file name, not the combined path, is returned; the caller passes it to
                // ReassemblySucceeded.
                outer.Return = tempFileName;
            }
        }
    }
}
