/*
 * Regenerates the fragments of blocks under recovery, checks them against the hashes in the
 * recovery response, and then hands them on to upload. HandleEventsAsync walks the jobs in order
 * and skips any job that is not in the Generating state. For each remaining job it opens the job's
 * upload source, registers it for cancellation and runs ProcessRecoveryJobAsync as a nested async
 * iterator. That routine generates the fragment batch, compares each fragment hash and dispatches
 * the resulting failure or success events one at a time. Any non-fatal exception escaping a job
 * becomes a block-upload failure event, dispatched after the stream is closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using log4net;
using Velvarel.Control.Client.Model;
using Velvarel.Control.Client.Pipeline.Upload;
using Velvarel.Core;
using Velvarel.Core.Asynchronous;
using Velvarel.Core.Seda;
using Velvarel.Core.Synchronization;
using IDeferredEvent = Velvarel.Control.Client.Pipeline.IDeferredEvent;

namespace Velvarel.Control.Client.Pipeline
{
    internal class FragmentGeneratorEncryptedRecovery : FragmentGenerator<BlockRecoveryJob>
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FragmentGeneratorEncryptedRecovery));

        protected override IEnumerator<IAsyncResult> HandleEventsAsync(Async outer, IEnumerable<BlockRecoveryJob> events)
        {
            foreach (BlockRecoveryJob recoveryJob in events)
            {
                // Cancellation is checked only between jobs, so a job already running finishes its
                // current step. Once canceled, the generator disposes itself and processes no
                // further jobs.
                if (IsCanceled)
                {
                    Dispose();
                    yield break;
                }
                if (recoveryJob.CurrentState != BlockRecoveryJob.State.Generating)
                {
                    Log.DebugFormat("block '{0}' in state {1}, not generating", recoveryJob.BlockId, recoveryJob.CurrentState);
                    continue;
                }

                // The failure event is captured inside the using blocks but dispatched after them.
                // This way the source stream is closed and its cancellation registration released
                // before failure handling runs.
                IDeferredEvent failEvent = null;
                using (Stream sourceStream = recoveryJob.GetUploadSource())
                using (CancellationScope<Stream> registration = RegisterStream(sourceStream))
                {
                    yield return Async.BeginExecute(x => ProcessRecoveryJobAsync(x, sourceStream, recoveryJob), outer, null);
                    try
                    {
                        // Each yield hands back a begin result, and the next line dequeues the
                        // completed one from outer. This one-to-one pairing must be kept, or
                        // results would be matched to the wrong operation.
                        Async.EndExecute(outer.DequeueAsyncResult());
                    }
                    catch (Exception ex)
                    {
                        if (ExceptionUtil.IsFatal(ex)) { throw; }
                        Log.DebugFormat("fragment recovery generation failed for {0}.{1}{2}", recoveryJob, Environment.NewLine, ex);
                        // Non-fatal exceptions are turned into a block-upload failure with 0 as
                        // its first argument, while fatal ones rethrow above.
                        failEvent = recoveryJob.BlockUploadFailed(0, ex);
                    }
                } // 'using sourceStream' calls stream.Close()
                if (failEvent == null) { continue; }
                yield return failEvent.BeginDispatch(outer.Callback, null);
                failEvent.EndDispatch(outer.DequeueAsyncResult());
            }
        }

        private IEnumerator<IAsyncResult> ProcessRecoveryJobAsync(Async outer, Stream sourceStream, BlockRecoveryJob recoveryJob)
        {
            List<IDeferredEvent> events = new List<IDeferredEvent>();
            if (IsCanceled)
            {
                // When canceled here, no events are queued, so nothing is dispatched for this job.
                yield break;
            }

            BlockRecoveryResponse response = recoveryJob.RecoveryResponse;
            var blockJob = recoveryJob.CreateBlockUploadJob();
            // The fragment jobs are built from the positions listed in the recovery response, so
            // only those fragments are generated.
            var fragmentBatch = new FragmentBatch { SourceStream = sourceStream, Block = blockJob, FragmentNumbers = blockJob.InitializeFragmentJobs(response.FragmentPositions) };

            var sw = new Stopwatch();
            GenerationResult result = null;
            // sw times only the batch generation, and its elapsed milliseconds feed the debug log
            // below.
            using (new StopwatchRunner(sw))
            {
                yield return Async<GenerationResult>.BeginExecute(x => ProcessFragmentBatch(x, fragmentBatch), outer, null);
                try
                {
                    result = Async<GenerationResult>.EndExecute(outer.DequeueAsyncResult());
                }
                catch (Exception ex)
                {
                    if (ExceptionUtil.IsFatal(ex)) { throw; }
                    if (Log.IsDebugEnabled) Log.DebugFormat("fragment generation failed for recovery of block {0}: {1}{2}{3}", recoveryJob.BlockId, recoveryJob.Id.FilePath, Environment.NewLine, ex);

                    // A generation exception is wrapped in a result so both error paths reach the
                    // same failure event.
                    result = new GenerationResult { Failure = ex };
                }
            }

            if (result == null || result.Failure != null)
            {
                // A null result is reported as a failure with a null exception.
                events.Add(blockJob.FragmentGenerationFailed(fragmentBatch, result == null ? null : result.Failure));
            }
            else
            {
                if (Log.IsDebugEnabled) Log.DebugFormat("{0} fragments for block {1} ({2}) generated in {3} ms", fragmentBatch.FragmentNumbers.Count, recoveryJob.BlockId, Util.GetSizeString(response.Size), sw.ElapsedMilliseconds);

                int invalidCrcs = 0;
                foreach (var kvp in result.FragmentHashes)
                {
                    byte position = kvp.Key;
                    HashId actual = kvp.Value;
                    // Each generated hash is compared with the one the response expects at that
                    // position. For example, if positions 3 and 7 are generated and only 7
                    // differs, invalidCrcs becomes 1 and the batch fails.
                    HashId expected = response.Fragments[position].Hash;
                    if (actual != expected)
                    {
                        ++invalidCrcs;
                        Log.DebugFormat("Invalid fragment generated for block {0}. Position={1} Expected={2} Actual={3}", response.BlockId, position, expected, actual);
                    }
                }
                // The batch also fails on a count mismatch, such as 2 hashes for 3 requested
                // positions, even when every produced hash matches.
                if (invalidCrcs > 0 || result.FragmentHashes.Count != response.FragmentPositions.Count)
                {
                    events.Add(blockJob.FragmentGenerationFailed(fragmentBatch, new ApplicationException("Invalid fragments generated")));
                }
                else
                {
                    events.Add(blockJob.FragmentGenerationSucceeded(result.FragmentHashes, result.BlockHash));
                    if (response != null)
                    {
                        // The upload target set is sized by the number of requested positions, not
                        // by the full fragment count of the block.
                        events.Add(blockJob.InitiatedBlockUpload(response.BlockId, response.BlockCommitToken, new UploadTargetSet(response.Targets, response.FragmentPositions.Count)));
                    }
                }
            }

            foreach (IDeferredEvent evt in events)
            {
                // Entries returned by the job methods may be null and are skipped. The others are
                // dispatched strictly in order, each completing before the next begins.
                if (evt == null) { continue; }
                yield return evt.BeginDispatch(outer.Callback, null);
                evt.EndDispatch(outer.DequeueAsyncResult());
            }
        }
    }
}
