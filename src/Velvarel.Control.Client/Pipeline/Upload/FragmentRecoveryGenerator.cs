/*
 * Rebuilds and re-sends fragments for blocks of files under recovery, and runs as a stage fed
 * FileRecoveryJob events. Each routine is an iterator-style async method that yields an
 * IAsyncResult and then takes the finished result from outer.DequeueAsyncResult, so every yield is
 * paired with one dequeue in that order. HandleEventsAsync walks the jobs, and
 * ProcessRecoveryJobAsync walks one job's blocks over a single open source stream.
 * ProcessBlockRecoveryAsync asks the cloud client whether a block needs recovery and builds its
 * fragments. Results travel upward as deferred events in a shared list, which the job-level loop
 * dispatches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using log4net;
using Velvarel.Control.Client.Model;
using Velvarel.Core;
using Velvarel.Core.Asynchronous;
using Velvarel.Core.Seda;

namespace Velvarel.Control.Client.Pipeline.Upload
{
    internal class FragmentRecoveryGenerator : FragmentGenerator<FileRecoveryJob>
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FragmentRecoveryGenerator));

        protected override IEnumerator<IAsyncResult> HandleEventsAsync(Async outer, IEnumerable<FileRecoveryJob> events)
        {
            foreach (var recoveryJob in events)
            {
                if (IsCanceled)
                {
                    yield break;
                }

                // Only jobs still waiting are processed, and jobs in any other state are logged
                // and skipped.
                if (recoveryJob.CurrentUploadState != FileUploadState.Waiting)
                {
                    Log.DebugFormat("file '{0}' in state {1}, not waiting", recoveryJob.Id.FilePath, recoveryJob.CurrentUploadState);
                    continue;
                }

                IDeferredEvent errorEvent = null;

                yield return Async.BeginExecute(x => ProcessRecoveryJobAsync(x, recoveryJob), outer, null);

                try
                {
                    Async.EndExecute(outer.DequeueAsyncResult());
                }
                catch (Exception e)
                {
                    // Fatal exceptions propagate, and any other failure of the job becomes that
                    // job's upload-failed event.
                    if (ExceptionUtil.IsFatal(e)) throw;

                    Log.DebugFormat("fragment recovery generation failed for {0}. {1}", recoveryJob, e);
                    errorEvent = recoveryJob.UploadFailed(e);
                }

                // The event is dispatched after the try/catch because C# does not allow yield
                // return inside a catch block.
                if (errorEvent != null)
                {
                    yield return errorEvent.BeginDispatch(outer.Callback, null);
                    errorEvent.EndDispatch(outer.DequeueAsyncResult());
                }
            }
        }

        private IEnumerator<IAsyncResult> ProcessRecoveryJobAsync(Async outer, FileRecoveryJob recoveryJob)
        {
            var nextEvents = new List<IDeferredEvent>();

            // The stream stays open and registered for all of the job's blocks, and it is disposed
            // when the block loop ends, before the final events are dispatched.
            using (var sourceStream = recoveryJob.GetUploadSource())
            using (RegisterStream(sourceStream))
            {
                foreach (var recoveryInfo in recoveryJob.BlockValidationInfo)
                {
                    // On cancellation the routine returns at once and leaves any queued events
                    // undispatched.
                    if (IsCanceled)
                        yield break;

                    // Events queued by the previous block are dispatched before the next block
                    // starts, so only one block's events wait at a time, and null entries are
                    // skipped.
                    foreach (var pendingEvent in nextEvents)
                    {
                        if (pendingEvent == null)
                            continue;

                        yield return pendingEvent.BeginDispatch(outer.Callback, null);
                        pendingEvent.EndDispatch(outer.DequeueAsyncResult());
                    }
                    nextEvents.Clear();

                    // The key is the block number, and casting it to long keeps the offset 64-bit.
                    // For example, with a MaxBlockSize of 4 MiB, a 10 MiB file and block 2, the
                    // start is 8 MiB and the size is min(4, 2) = 2 MiB.
                    var blockStart = (long)recoveryInfo.Key * DefaultBlockFormat.MaxBlockSize;
                    var blockSize = (uint)Math.Min((long)DefaultBlockFormat.MaxBlockSize, recoveryJob.FileSize - blockStart);

                    var blockJob =
                        recoveryJob.CreateBlockJob(recoveryInfo.Key, recoveryInfo.Value.BlockId, blockSize, blockStart,
                                                   DefaultBlockFormat);
                    // A null block job means this block has nothing to recover, so it is skipped.
                    if (blockJob == null)
                        continue;

                    // This is read after CreateBlockJob, so zero means this block is the job's
                    // last one, and the flag goes to the server with the request.
                    var isFinalBlock = recoveryJob.BlocksRemaining == 0;

                    yield return
                        Async.BeginExecute(
                            x => ProcessBlockRecoveryAsync(x, sourceStream, recoveryJob, blockJob, isFinalBlock, nextEvents), outer, null);

                    try
                    {
                        Async.EndExecute(outer.DequeueAsyncResult());
                    }
                    catch (Exception e)
                    {
                        // A non-fatal failure of one block becomes a block-failed event, and the
                        // loop continues with the next block.
                        if (ExceptionUtil.IsFatal(e)) throw;

                        Log.InfoFormat("Failed to recover {0}. {1}", blockJob, e);
                        nextEvents.Add(recoveryJob.BlockUploadFailed(recoveryInfo.Key, e));
                    }
                }
            }

            // Flushes the events of the last processed block.
            foreach (var nextEvent in nextEvents)
            {
                if (nextEvent == null)
                    continue;

                yield return nextEvent.BeginDispatch(outer.Callback, null);
                nextEvent.EndDispatch(outer.DequeueAsyncResult());
            }
        }

        private IEnumerator<IAsyncResult> ProcessBlockRecoveryAsync(Async outer, Stream sourceStream, FileRecoveryJob recoveryJob,
                                                                    BlockUploadJob blockJob, bool finalBlock, List<IDeferredEvent> nextEvents)
        {
            BlockUploadResponse recoveryResponse;
            // The restful operation stays registered only while the recovery request is in flight.
            using (RegisterRestfulOperation(recoveryJob.CloudClient, blockJob.LongName))
            {
                yield return
                    recoveryJob.CloudClient.BeginInitiateOptimisticBlockRecovery(blockJob.BlockId.Value, recoveryJob.FolderId,
                                                                                 recoveryJob.PathHash, finalBlock, outer.Callback, null);
                recoveryResponse = recoveryJob.CloudClient.EndInitiateOptimisticBlockRecovery(outer.DequeueAsyncResult());

                // A null response or a Skip action is treated as recovery not needed. The block is
                // recorded as succeeded with true, and no fragments are built.
                if (recoveryResponse == null || recoveryResponse.Action == BlockUploadAction.Skip)
                {
                    Log.DebugFormat("Recovery not needed for block {0} in file {1}", blockJob.BlockNumber, recoveryJob.Id.FilePath);
                    nextEvents.Add(recoveryJob.BlockUploadSucceeded(blockJob.BlockNumber, true));
                    yield break;
                }
            }

            // For legacy-encrypted blocks, the encryption key is set from the source stream before
            // fragments are generated.
            if (recoveryResponse.Format == BlockFormat.LegacyEncryption)
            {
                Async.Execute(x => SetLegacyEncryptionKey(x, sourceStream, blockJob, recoveryResponse.Format), outer.Callback);
            }

            // Fragment jobs are created only for the positions named in the response.
            var fragmentBatch = new FragmentBatch
            {
                SourceStream = sourceStream,
                Block = blockJob,
                FragmentNumbers = blockJob.InitializeFragmentJobs(recoveryResponse.FragmentPositions),
            };

            var stopWatch = new Stopwatch();
            GenerationResult generationResult;
            using (new StopwatchRunner(stopWatch))
            {
                yield return Async<GenerationResult>.BeginExecute(x => ProcessFragmentBatch(x, fragmentBatch), outer, null);

                // Generation exceptions are folded into a GenerationResult with Failure set, so
                // the check below is the single failure path, and fatal ones still propagate.
                try
                {
                    generationResult = Async<GenerationResult>.EndExecute(outer.DequeueAsyncResult());
                }
                catch (Exception e)
                {
                    if (ExceptionUtil.IsFatal(e)) throw;

                    Log.DebugFormat("fragment generation failed for block {0} of '{1}':{2}{3}", blockJob.LongName, recoveryJob.Id.FilePath, Environment.NewLine, e);
                    generationResult = new GenerationResult { Failure = e };
                }
            }

            // A failed or missing result queues a generation-failed event and ends this block
            // without initiating an upload.
            if (generationResult == null || generationResult.Failure != null)
            {
                nextEvents.Add(blockJob.FragmentGenerationFailed(fragmentBatch, generationResult != null ? generationResult.Failure : null));
                yield break;
            }

            if (Log.IsDebugEnabled)
                Log.DebugFormat("{0} fragments for block {1} ({2}) of '{3}' generated in {4} ms ({5:F4} Mbps)", fragmentBatch.FragmentNumbers.Count,
                                 blockJob.BlockNumber, Util.GetSizeString(blockJob.BlockSize), recoveryJob.Id.FilePath, stopWatch.ElapsedMilliseconds,
                                 Util.ToMegaBitsPerSecond(stopWatch.ElapsedMilliseconds, blockJob.BlockSize));

            // For legacy-format blocks the crypto key is passed in place of the block hash. This
            // event is queued before the upload-initiated one, and the caller dispatches them in
            // that order.
            nextEvents.Add(blockJob.FragmentGenerationSucceeded(generationResult.FragmentHashes, blockJob.Format.Id == BlockFormat.LegacyEncryption ? blockJob.CryptoKey: generationResult.BlockHash));
            // The target set is built from the response's targets and sized by the number of
            // requested fragment positions.
            if (recoveryResponse != null)
                nextEvents.Add(blockJob.InitiatedBlockUpload(recoveryResponse.BlockId, recoveryResponse.BlockCommitToken, new UploadTargetSet(recoveryResponse.Targets, recoveryResponse.FragmentPositions.Count)));
        }
    }
}
