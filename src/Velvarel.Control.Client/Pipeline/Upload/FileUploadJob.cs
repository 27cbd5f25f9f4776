/*
 * Tracks one file upload split into blocks, each represented by a BlockUploadJob kept in
 * PendingBlocks. The first CreateBlockJob call moves the job from Waiting to Uploading and
 * computes block and fragment totals; later calls register jobs and reserve hash slots. Every
 * block outcome, whether success, failure or cancellation, removes the block from PendingBlocks
 * and subtracts its size from bytesRemaining under Guard. It then asks
 * TransitionUploadingIfComplete whether the file is finished and calls SetComplete after releasing
 * the lock. GetCommitBlockEvent builds the server call that completes a block and routes its
 * result back into these callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Velvarel.Control.Client.Model;
using Velvarel.Core.Asynchronous;
using Velvarel.Core.Log;
using Velvarel.Core.Logic;
using Velvarel.Core.Synchronization;
using log4net;

namespace Velvarel.Control.Client.Pipeline.Upload
{
    /// <summary>
    /// Context object that represents a complete file upload in process. When the upload is started, details related
    /// to the file are provided from the server and saved in this class (<see cref="FileUploadContext"/>).
    /// </summary>
    internal class FileUploadJob : FileUploadContext
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(FileUploadJob));

        /// <summary>
        /// When non-null, only block numbers present in this map get a job, and each job receives
        /// its stored hash.
        /// </summary>
        private readonly IDictionary<uint, byte[]> blockValidationHashes;
        /// <summary>
        /// Starts at the file size and drops by each block's size however that block ends; zero
        /// with no pending blocks is part of the completion test.
        /// </summary>
        private long bytesRemaining;
        /// <summary>
        /// Indexed by block number; a slot stays null until that block succeeds.
        /// </summary>
        private readonly IList<byte[]> orderedBlockHashes = new List<byte[]>();

        public FileUploadJob(ICloudControlClient cloudClient, UInt64 folderId, byte[] encryptionKey, FolderItem fileRecord, FileUploadResponse uploadResponse, Func<Stream> sourceRetriever,
            IDictionary<uint, byte[]> blockValidationHashes, AsyncResult completionToken, IFileCache cacheRoot,
            StageManager stageManager, IVelvarelClientEvents events)
            : base(cloudClient, folderId, encryptionKey, fileRecord, sourceRetriever, completionToken, cacheRoot, stageManager, events, false)
        {
            UploadToken = uploadResponse.FileUploadId;
            // Adding the server's upload token to the ID's short name gives each upload its own
            // block cache child.
            ShortName = string.Format("{0}.{1}", Id.ShortName, UploadToken);

            BlockCache = CacheRoot.CreateChild(ShortName + ".blocks");

            this.blockValidationHashes = blockValidationHashes;
            bytesRemaining = fileRecord.Size;
            FileRecord.TransferStatus = FolderItemTransferStatus.PendingTransfer;
        }

        public IList<byte[]> OrderedBlockHashes { get { return orderedBlockHashes; } }
        public override TransferReason UploadReason
        {
            get { return TransferReason.Sync; }
        }

        protected override bool IsJobCompleted
        {
            // The final term makes the property false once the completion token has been
            // completed.
            get { return PendingBlocks.Count == 0 && bytesRemaining == 0 && !CompletionToken.IsCompleted; }
        }

        public BlockUploadJob CreateBlockJob(uint number, uint size, long offset, BlockFormat format)
        {
            // This state check runs before Guard is taken; only a call that sees Waiting computes
            // the totals and raises OnFileStarting.
            if (CurrentUploadState == FileUploadState.Waiting)
            {
                lock (Guard)
                {
                    TotalBlocks = (uint)format.CountTotalBlocksInFile(FileSize);
                    TotalFragments = format.CountTotalFragmentsInFile((ulong)FileSize);
                    // Sets the report interval to 2% of all fragments, rounded, with a floor of 8.
                    // For 1000 fragments that gives 20; for 100 fragments it gives round(2) = 2,
                    // which rises to 8.
                    TransferredFragmentReportInterval = Math.Max((uint)Math.Round(TotalFragments * 0.02), 8);

                    SetState(FileUploadState.Uploading);
                }

                Events.OnFileStarting(ToFileItemEventArgs());
            }
            else if (CurrentUploadState == FileUploadState.Cancelled)
            {
                // A cancelled upload throws instead of returning null, unlike the other
                // non-uploading states.
                throw new OperationCanceledException();
            }

            // A failed upload, or any state other than Uploading, yields no block job.
            if (CurrentUploadState != FileUploadState.Uploading) return null;

            byte[] validationHash = null;

            if (blockValidationHashes != null)
            {
                if (blockValidationHashes.ContainsKey(number))
                    validationHash = blockValidationHashes[number];
                else
                    return null;
            }

            var job = new BlockUploadJob(this, number, size, offset, format, validationHash, BlockCache, StageManager);

            lock (Guard)
            {
                // Pads the list so the block number is a valid index. With an empty list and
                // number 3, four nulls are added, covering indices 0 to 3.
                while (OrderedBlockHashes.Count <= number)
                    OrderedBlockHashes.Add(null);
                PendingBlocks.Add(number, job);
            }

            return job;
        }

        /// <summary>
        /// On success the server acknowledgement hands control to the block job's CommitSucceeded.
        /// On any exception the error is logged and the block is reported failed under its number.
        /// </summary>
        public override IDeferredEvent GetCommitBlockEvent(BlockUploadJob uploadJob, BlockUploadResult completeRequest)
        {
            return new CloudClientDeferredEvent((callback, state) =>
                    CloudClient.BeginCompleteFileBlockUpload(FolderId, UploadToken, uploadJob.BlockId.Value, completeRequest, callback, state),
                result =>
                {
                    try
                    {
                        CloudClient.EndCompleteFileBlockUpload(result);
                        return uploadJob.CommitSucceeded();
                    }
                    catch (Exception e)
                    {
                        ExceptionLogger.ErrorWithException(log, e, "initiate block upload failed for [{0}]", uploadJob.LongName);
                        return BlockUploadFailed(uploadJob.BlockNumber, e);
                    }
                });
        }

        public override IDeferredEvent UploadFailed(Exception failure)
        {
            // Captured before the state changes, because the job leaves Uploading in the next
            // step.
            var shouldCancelBlocks = CurrentUploadState == FileUploadState.Uploading;

            ExceptionLogger.ErrorWithException(log, failure, "upload failed for '{0}'{1}", Id.FilePath, shouldCancelBlocks ? " (cancelling blocks)" : string.Empty);

            // If the job is already Cancelled, its state and Failure are kept, but the completion
            // check below still runs.
            if (CurrentUploadState != FileUploadState.Cancelled)
            {
                lock (Guard)
                {
                    SetState(FileUploadState.Failed);
                    Failure = failure;
                }

                if (shouldCancelBlocks)
                {
                    // Runs outside Guard after the state is Failed, so block reports that follow
                    // see a non-uploading job.
                    CancelBlocks();
                }
            }

            bool isComplete;

            lock (Guard)
            {
                isComplete = TransitionUploadingIfComplete(failure);
            }

            if (isComplete)
            {
                SetComplete();
            }

            return null;
        }

        public override IDeferredEvent BlockUploadSucceeded(uint blockNumber, bool wasSkipped = false)
        {
            bool isComplete;

            lock (Guard)
            {
                // Cancelled is accepted so blocks that finish after cancellation are still counted
                // toward completion.
                if (CurrentUploadState != FileUploadState.Uploading && CurrentUploadState != FileUploadState.Cancelled)
                {
                    return null;
                }

                BlockUploadJob job = null;

                // An unknown or already removed block number is ignored, so a repeated report is
                // counted once.
                if (!PendingBlocks.TryGetValue(blockNumber, out job))
                {
                    return null;
                }

                PendingBlocks.Remove(blockNumber);

                bytesRemaining -= job.BlockSize;
                BlocksSucceeded++;
                // Fills the slot CreateBlockJob reserved for this block number.
                OrderedBlockHashes[(int)blockNumber] = job.Hash;

                if (wasSkipped)
                {
                    log.DebugFormat("skipped block {0} of file {1}", blockNumber, ShortName);
                    // Only skipped blocks add their fragments to TransferredFragments here.
                    TransferredFragments += job.Format.CountTotalFragments(job.BlockSize);
                }

                isComplete = TransitionUploadingIfComplete(null);
            }

            if (isComplete)
            {
                SetComplete();
            }

            return null;
        }

        public override IDeferredEvent BlockUploadFailed(uint blockNumber, System.Exception error)
        {
            ExceptionLogger.WarnWithExceptionMessage(log, error, "block {0} of file '{1}' failed to upload", blockNumber, FileRecord.RelativePath);

            bool isComplete;

            lock (Guard)
            {
                if (CurrentUploadState != FileUploadState.Uploading)
                {
                    // In a cancelled upload a failure counts as a cancellation. The nested lock on
                    // Guard is allowed because C# monitor locks are reentrant for the same thread.
                    if (CurrentUploadState == FileUploadState.Cancelled)
                    {
                        BlockUploadCancelled(blockNumber);
                    }

                    return null;
                }

                BlockUploadJob job = null;

                if (!PendingBlocks.TryGetValue(blockNumber, out job))
                {
                    return null;
                }

                PendingBlocks.Remove(blockNumber);

                // A failed block's bytes are still subtracted so the file can reach completion,
                // and the error is passed on to the transition check.
                bytesRemaining -= job.BlockSize;
                BlocksFailed++;

                isComplete = TransitionUploadingIfComplete(error);
            }

            if (isComplete)
            {
                SetComplete();
            }

            return null;
        }

        /// <summary>
        /// No state check is done here; any block still pending is counted as cancelled.
        /// </summary>
        public override void BlockUploadCancelled(uint blockNumber)
        {
            bool isComplete;

            lock (Guard)
            {
                BlockUploadJob job = null;

                if (!PendingBlocks.TryGetValue(blockNumber, out job))
                {
                    return;
                }

                PendingBlocks.Remove(blockNumber);

                bytesRemaining -= job.BlockSize;
                BlocksCancelled++;

                isComplete = TransitionUploadingIfComplete(null);
            }

            if (isComplete)
            {
                SetComplete();
            }
        }

        protected override void CancelBlocks()
        {
            var jobs = new List<BlockUploadJob>();

            lock (Guard)
            {
                jobs = new List<BlockUploadJob>(PendingBlocks.Count);

                // bytesRemaining is reset to the sum of still-pending block sizes. For pending
                // blocks of 4096 and 1000 bytes it becomes 5096, and each later cancellation
                // subtracts its block back toward zero.
                bytesRemaining = 0;
                foreach (var job in PendingBlocks.Values)
                {
                    bytesRemaining += job.BlockSize;
                    jobs.Add(job);
                }
            }

            // Works from a copy taken under Guard, so each Cancel runs without the lock while
            // PendingBlocks may change.
            foreach (var job in jobs)
            {
                job.Cancel();
            }
        }
    }
}
