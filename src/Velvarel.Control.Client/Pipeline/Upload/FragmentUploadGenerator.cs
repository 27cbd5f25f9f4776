/*
 * Turns waiting file upload jobs into generated fragments and block upload requests. It handles
 * one file at a time and one block at a time, using iterator-driven asynchronous steps: each
 * yielded IAsyncResult resumes the iterator, and outer.DequeueAsyncResult() then hands back the
 * completed result. HandleEventsAsync runs ProcessFileJobAsync for each file. That method cuts the
 * upload source into blocks no larger than DefaultBlockFormat.MaxBlockSize and runs
 * ProcessBlockJobAsync for each block, which adds its outcome events to a list the two methods
 * share. The file loop dispatches those events before the next block begins and once more after
 * the last block, so each block's events are sent one iteration late.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Velvarel.Control.Client.Model;
using Velvarel.Core;
using Velvarel.Core.Asynchronous;
using Velvarel.Core.Diagnostics.Metrics;
using Velvarel.Core.Exceptions;
using Velvarel.Core.Log;
using Velvarel.Core.Protocol;
using Velvarel.Core.Seda;
using log4net;

#endregion

namespace Velvarel.Control.Client.Pipeline.Upload
{
    /// <summary>
    /// Specializes the generic fragment generator for FileUploadJob events; IsCanceled,
    /// RegisterStream, RegisterRestfulOperation and DefaultBlockFormat are inherited members used
    /// without qualification.
    /// </summary>
    internal class FragmentUploadGenerator : FragmentGenerator<FileUploadJob>
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FragmentUploadGenerator));

        /// <summary>
        /// Runs jobs strictly in sequence. A non-fatal exception from a file's processing becomes
        /// that job's UploadFailed event, which is dispatched before the next file starts; fatal
        /// exceptions propagate and end the whole enumeration.
        /// </summary>
        protected override IEnumerator<IAsyncResult> HandleEventsAsync(Async outer, IEnumerable<FileUploadJob> events)
        {
            IDeferredEvent nextEvent;

            foreach (var localFileJob in events)
            {
                if (IsCanceled)
                {
                    break;
                }

                // Jobs in any state other than Waiting are only logged and skipped, so they get no
                // failure event.
                if (localFileJob.CurrentUploadState != FileUploadState.Waiting)
                {
                    Log.DebugFormat(
                        "file '{0}' in state {1}, expected Waiting",
                        localFileJob.Id.FilePath,
                        localFileJob.CurrentUploadState);
                    continue;
                }

                // Reset on every pass so that a failure event from the previous file is not
                // dispatched a second time.
                nextEvent = null;
                yield return Async.BeginExecute(x => ProcessFileJobAsync(x, localFileJob), outer);
                try
                {
                    // EndExecute rethrows any exception raised inside ProcessFileJobAsync,
                    // including an OperationCanceledException thrown from block processing.
                    Async.EndExecute(outer.DequeueAsyncResult());
                }
                catch (Exception e)
                {
                    if (e.IsFatal())
                    {
                        throw;
                    }

                    Log.DebugWithException(e, "fragment generation failed for file '{0}'", localFileJob.Id.FilePath);
                    nextEvent = localFileJob.UploadFailed(e);
                }

                // Holds a value only after a failure; events for successful blocks are dispatched
                // inside ProcessFileJobAsync.
                if (nextEvent != null)
                {
                    yield return nextEvent.BeginDispatch(outer.Callback, null); 
                    nextEvent.EndDispatch(outer.DequeueAsyncResult());
                }
            }
        }

        /// <summary>
        /// Walks the file block by block over a single source stream, registered with the base
        /// class for the duration, and dispatches every event the block step produces. If
        /// cancellation is seen between blocks, the method exits and any events still in the list
        /// are not dispatched.
        /// </summary>
        private IEnumerator<IAsyncResult> ProcessFileJobAsync(Async outer, FileUploadJob fileJob)
        {
            // Shared with ProcessBlockJobAsync, which appends to it, and drained at the top of
            // each loop pass.
            var nextEvents = new List<IDeferredEvent>();
            // Example, with MaxBlockSize taken as 4 MiB: a 10 MiB file yields blocks 0, 1 and 2 at
            // offsets 0, 4 and 8 MiB, sized 4, 4 and 2 MiB.
            long fragmentOffset = 0;
            uint blockNumber = 0;

            using (var sourceStream = fileJob.GetUploadSource())
            using (RegisterStream(sourceStream))
            {
                // A zero-length file never enters the loop, so no block job is created and no
                // event is produced.
                while (fileJob.FileSize > fragmentOffset)
                {
                    if (IsCanceled)
                    {
                        yield break;
                    }

                    // Sends the previous block's outcome before the next block is read; null
                    // entries are passed over.
                    foreach (var nextEvent in nextEvents)
                    {
                        if (nextEvent == null)
                        {
                            continue;
                        }

                        yield return nextEvent.BeginDispatch(outer.Callback, null);
                        nextEvent.EndDispatch(outer.DequeueAsyncResult());
                    }

                    // Clearing prevents the events just dispatched from being sent again on the
                    // next pass.
                    nextEvents.Clear();

                    // The last block takes whatever remains, e.g. 10 − 8 = 2 MiB in the example
                    // above.
                    uint blockSize = (uint)Math.Min(DefaultBlockFormat.MaxBlockSize, fileJob.FileSize - fragmentOffset);
                    var blockJob = fileJob.CreateBlockJob(blockNumber, blockSize, fragmentOffset, DefaultBlockFormat);
                    // When CreateBlockJob returns null, the block is not processed, but the offset
                    // and block number still advance past it.
                    if (blockJob != null)
                    {
                        yield return Async.BeginExecute(x => ProcessBlockJobAsync(x, sourceStream, fileJob, blockJob, nextEvents), outer);
                        Async.EndExecute(outer.DequeueAsyncResult());
                    }

                    fragmentOffset += blockSize;
                    blockNumber++;
                }
            }

            // Final flush, run after the stream has been disposed, for the events of the last
            // block processed.
            foreach (var nextEvent in nextEvents)
            {
                if (nextEvent == null)
                {
                    continue;
                }

                yield return nextEvent.BeginDispatch(outer.Callback, null);
                nextEvent.EndDispatch(outer.DequeueAsyncResult());
            }
        }

        /// <summary>
        /// For each block, this asks the cloud client how to handle the block when a hash is
        /// already known, generates fragments, reports success, then initiates the upload. Outcomes
        /// are appended to nextEvents rather than dispatched here.
        /// </summary>
        private IEnumerator<IAsyncResult> ProcessBlockJobAsync(
            Async outer,
            Stream sourceStream,
            FileUploadJob fileJob,
            BlockUploadJob blockJob,
            List<IDeferredEvent> nextEvents)
        {
            BlockUploadResponse blockUploadResponse = null;
            // Stays null when the block has no hash or the query returns no response; that null is
            // what InitializeFragmentJobs receives.
            ICollection<byte> validFragments = null;

            if (blockJob.Hash != null)
            {
                var fileBlock = blockJob.ToFileBlock();
                using (RegisterRestfulOperation(fileJob.CloudClient, blockJob.LongName))
                {
                    yield return fileJob.CloudClient.BeginInitiateFileBlockUpload(fileJob.FolderId, fileJob.UploadToken, fileBlock, false, outer.Callback, null);
                    try
                    {
                        blockUploadResponse = blockJob.CloudClient.EndInitiateFileBlockUpload(outer.DequeueAsyncResult());
                    }
                    catch (Exception e)
                    {
                        if (e.IsFatal())
                        {
                            throw;
                        }

                        Log.ErrorWithException(e, "query block upload failed for [{0}] of '{1}'", blockJob.LongName, fileJob.Id.FilePath);
                        // A failed query records BlockUploadFailed and stops this block without
                        // generating fragments.
                        nextEvents.Add(fileJob.BlockUploadFailed(blockJob.BlockNumber, e));
                        yield break;
                    }

                    if (IsCanceled)
                    {
                        // Thrown instead of yield break, so cancellation surfaces through
                        // Async.EndExecute in both callers.
                        throw new OperationCanceledException(string.Format("fragment generation cancelled for [{0}] of '{1}'", 
                            blockJob.LongName, fileJob.Id.FilePath));
                    }
                }

                if (blockUploadResponse != null)
                {
                    if (Log.IsDebugEnabled)
                    {
                        Log.DebugFormat(
                            "BlockUploadResponse for block [{0}]; {1}",
                            blockJob.LongName,
                            blockUploadResponse.ToStringDetailed());
                    }

                    // The server needs nothing for this block, so it counts as succeeded (flag
                    // true) and fragment generation is skipped.
                    if (blockUploadResponse.Action == BlockUploadAction.Skip)
                    {
                        nextEvents.Add(fileJob.BlockUploadSucceeded(blockJob.BlockNumber, true));
                        yield break;
                    }

                    if (blockUploadResponse.Format == BlockFormat.LegacyEncryption)
                    {
                        // For the legacy encryption format, SetLegacyEncryptionKey is started on
                        // the same stream with the response's format before the fragment batch is
                        // built.
                        Async.Execute(x => SetLegacyEncryptionKey(x, sourceStream, blockJob, blockUploadResponse.Format), outer.Callback);
                    }

                    // The server's fragment positions narrow which fragment jobs
                    // InitializeFragmentJobs sets up.
                    validFragments = blockUploadResponse.FragmentPositions;
                }
            }

            var fragmentBatch = 
                new FragmentBatch()
                {
                    SourceStream = sourceStream,
                    Block = blockJob,
                    FragmentNumbers = blockJob.InitializeFragmentJobs(validFragments),
                };

            // Times only the fragment generation, for the throughput figure in the debug log.
            var sw = new Stopwatch();
            GenerationResult generationResult;
            using (new StopwatchRunner(sw))
            {
                yield return Async<GenerationResult>.BeginExecute(x => ProcessFragmentBatch(x, fragmentBatch), outer);
                try
                {
                    generationResult = Async<GenerationResult>.EndExecute(outer.DequeueAsyncResult());
                }
                catch (Exception e)
                {
                    if (e.IsFatal())
                    {
                        throw;
                    }

                    Log.DebugWithException(e, "fragment generation failed for block [{0}] of '{1}'", blockJob.LongName, fileJob.Id.FilePath);
                    // A non-fatal exception is wrapped as a failed result, so the check below
                    // handles it like a reported failure.
                    generationResult = new GenerationResult() { Failure = e };
                }
            }

            // Without a usable result, the block gets FragmentGenerationFailed (with a null cause
            // when the result itself was null), and no upload is initiated.
            if (generationResult == null || generationResult.Failure != null)
            {
                nextEvents.Add(blockJob.FragmentGenerationFailed(fragmentBatch, generationResult != null ? generationResult.Failure : null));
                yield break;
            }

            if (Log.IsDebugEnabled)
            {
                Log.DebugFormat(
                    "{0} fragments for block {1} ({2}) of '{3}' generated in {4} ms ({5:F4} Mbps)",
                    fragmentBatch.FragmentNumbers.Count, blockJob.BlockNumber, Util.GetSizeString(blockJob.BlockSize),
                    fileJob.Id.FilePath,
                    sw.ElapsedMilliseconds,
                    Util.ToMegaBitsPerSecond(sw.ElapsedMilliseconds, blockJob.BlockSize));
            }

            // The success event is queued before the second request, so it is reported even if
            // initiating the upload fails.
            nextEvents.Add(blockJob.FragmentGenerationSucceeded(generationResult.FragmentHashes, generationResult.BlockHash));
            // Cleared so that a failing second call leaves nothing for the response handling below
            // to act on.
            blockUploadResponse = null;

            using (RegisterRestfulOperation(fileJob.CloudClient, blockJob.LongName))
            {
                // This second request is built from a fresh blockJob.ToFileBlock() after
                // generation has succeeded.
                yield return blockJob.CloudClient.BeginInitiateFileBlockUpload(blockJob.FolderId, fileJob.UploadToken, blockJob.ToFileBlock(), false, outer.Callback, null);
                try
                {
                    blockUploadResponse = blockJob.CloudClient.EndInitiateFileBlockUpload(outer.DequeueAsyncResult());
                }
                catch (Exception e)
                {
                    if (e.IsFatal())
                    {
                        throw;
                    }

                    Log.ErrorWithException(e, "initiate block upload failed for [{0}] of '{1}'", blockJob.LongName, fileJob.Id.FilePath);
                    // There is no early exit here, so the cancellation check below still runs.
                    nextEvents.Add(fileJob.BlockUploadFailed(blockJob.BlockNumber, e));
                }
            }

            if (IsCanceled)
            {
                throw new OperationCanceledException(string.Format("fragment generation cancelled for [{0}] of '{1}'", 
                    blockJob.LongName, fileJob.Id.FilePath));
            }

            if (blockUploadResponse != null)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.DebugFormat(
                        "BlockUploadResponse for block {0}; {1}",
                        blockJob.LongName,
                        blockUploadResponse.ToStringDetailed());
                }

                // Skip again means the block counts as succeeded; otherwise the block id, commit
                // token and targets are passed on, sized by the count of fragment positions.
                if (blockUploadResponse.Action == BlockUploadAction.Skip)
                {
                    nextEvents.Add(fileJob.BlockUploadSucceeded(blockJob.BlockNumber, true));
                }
                else
                {
                    nextEvents.Add(blockJob.InitiatedBlockUpload(blockUploadResponse.BlockId, blockUploadResponse.BlockCommitToken, new UploadTargetSet(blockUploadResponse.Targets, blockUploadResponse.FragmentPositions.Count)));
                }
            }
        }
    }

    /// <summary>
    /// Holds what ProcessFragmentBatch needs for one block: the shared source stream, the block job
    /// as generator context, and the fragment numbers to produce.
    /// </summary>
    internal class FragmentBatch
    {
        public Stream SourceStream { get; set; }

        public IFragmentGeneratorContext Block { get; set; }

        public ICollection<byte> FragmentNumbers { get; set; }

        public bool LoopedBack { get; set; }
    }
}
