/*
 * Recovers a single block from a recovery response and uploads it again as a pessimistic recovery.
 * RecoveryInitSucceeded moves the job to Downloading and starts a BlockDownloadJob that writes
 * into a child cache. Once the download is done, BlockDownloadReassembled moves the job to
 * Generating and queues it on the fragment generation stage. The upload side then calls
 * CreateBlockUploadJob and GetUploadSource, and commits through GetCommitBlockEvent. Callbacks
 * take the guard lock and ignore calls that arrive in the wrong state, and each returns the next
 * deferred event or null when nothing more should run. SetState raises OnBlockStopped and
 * completes the caller's token on Succeeded, Failed or Cancelled.
 */
#region Header

using System.Diagnostics;
using log4net;
using Velvarel.Control.Client.Model;
using Velvarel.Control.Client.Pipeline.Download;
using Velvarel.Control.Client.Pipeline.Upload;
using Velvarel.Core;
using Velvarel.Core.Asynchronous;
using Velvarel.Core.FS;
using Velvarel.Core.Overlay;
using Velvarel.Core.Seda;
using Velvarel.Core.Synchronization;
using Velvarel.Core.Utility;
using System;
using System.Collections.Generic;
using System.IO;

#endregion // Header

namespace Velvarel.Control.Client.Pipeline
{
    internal class BlockRecoveryJob : Event, IBlockDownloadContext, IFileUploadContext, ICancelableJob, IDisposable
    {
        /// <summary>
        /// The normal path runs Initializing, Downloading, optionally Reassembling, Generating,
        /// then Succeeded. Failed and Cancelled are the other end states, and Initializing can also
        /// jump straight to Succeeded when no recovery is needed. Uploading is declared but not set
        /// by this class, which reads upload progress from BlockUploadJob instead.
        /// </summary>
        public enum State
        {
            Initializing,
            Downloading,
            Reassembling,
            Generating,
            Uploading,
            Succeeded,
            Failed,
            Cancelled
        }

        /// <summary>
        /// Serializes state checks and transitions across the download, upload and cancel
        /// callbacks, which may arrive on different threads.
        /// </summary>
        private readonly object guard = new object();
        private static readonly ILog log = LogManager.GetLogger(typeof(BlockRecoveryJob));

        /// <summary>
        /// Parent cache under which a per-block child cache is created once the block id is known.
        /// </summary>
        private IFileCache cacheRoot;
        /// <summary>
        /// Child cache named after the block id, created in RecoveryInitSucceeded and deleted after
        /// a successful upload.
        /// </summary>
        private IFileCache blockCache;
        private StageManager stageManager;
        /// <summary>
        /// Completed exactly when SetState enters an end state, carrying Failure, which is null
        /// unless a failure was recorded.
        /// </summary>
        private Velvarel.Core.Asynchronous.AsyncResult completionToken;
        private readonly BlockRecoveryStatistics stats = new BlockRecoveryStatistics();
        /// <summary>
        /// Kept so Dispose can close the stream handed out by GetUploadSource.
        /// </summary>
        private Stream uploadStream;
        private BlockDownloadJob blockDownloadJob;
        private BlockUploadJob blockUploadJob;

        public BlockRecoveryJob(ICloudControlClient cloudClient, IFileCache parentCache, StageManager stageManager, Func<bool> cancellationDetector,
                                IVelvarelClientEvents events, AsyncResult completionToken)
        {
            this.CloudClient = cloudClient;
            this.cacheRoot = parentCache;
            this.Events = events;
            this.CurrentState = State.Initializing;
            this.stageManager = stageManager;
            this.completionToken = completionToken;
            // Fields are assigned before this check, but nothing is scheduled yet and the
            // completion token is not set when the constructor throws.
            if (cancellationDetector())
            {
                throw new OperationCanceledException("recover block cancelled during initialization.");
            }
        }

        public IVelvarelClientEvents Events { get; private set; }

        public string ShortName { get; private set; }

        public State CurrentState { get; private set; }

        public ICloudControlClient CloudClient { get; private set; }

        public Exception Failure { get; private set; }

        public ulong? BlockId { get; private set; }

        public UploadTargetSet TargetSet { get; private set; }

        public BlockRecoveryResponse RecoveryResponse { get; private set; }

        public TransferReason UploadReason { get { return TransferReason.PessimisticRecovery; } }

        public BlockRecoveryStatistics CurrentStatistics
        {
            // Builds a fresh snapshot on each read; the success and cancellation flags come from
            // the current state, and only the counters come from the stored stats.
            get
            {
                return new BlockRecoveryStatistics
                {
                    RecoveryCancelled = (CurrentState == State.Cancelled),
                    RecoverySucceeded = (CurrentState == State.Succeeded),
                    FragmentsRecovered = stats.FragmentsRecovered,
                    RecoveryNotNeeded = stats.RecoveryNotNeeded
                };
            }
        }

        public FileUploadState CurrentUploadState
        {
            get
            {
                // Before CreateBlockUploadJob has run, the upload counts as Waiting.
                if (blockUploadJob == null)
                {
                    return FileUploadState.Waiting;
                }

                switch (blockUploadJob.CurrentState)
                {
                    case BlockUploadJob.State.Fragmenting:
                    case BlockUploadJob.State.Uploading:
                        return FileUploadState.Uploading;

                    case BlockUploadJob.State.Succeeded:
                        return FileUploadState.Succeeded;

                    case BlockUploadJob.State.Cancelled:
                        return FileUploadState.Cancelled;

                    case BlockUploadJob.State.Failed:
                        return FileUploadState.Failed;

                    // An unmapped upload state trips Debug.Fail in debug builds and is reported as
                    // Failed.
                    default:
                        Debug.Fail("BlockUploadJob is in unknown state.");
                        return FileUploadState.Failed;
                }
            }
        }

        public FileUploadId Id { get; private set; }

        public string LongName { get; private set; }

        public OverlayId AliasId { get; private set; }

        public ulong FolderId { get; private set; }

        public byte[] CryptoKey { get; private set; }

        public FolderItem FileRecord { get; private set; }

        public FileUploadId FileId { get; private set; }

        public ulong UploadToken { get; private set; }

        public long FileSize { get; private set; }

        public IDeferredEvent GetCommitBlockEvent(BlockUploadJob uploadJob, BlockUploadResult completeRequest)
        {
            // The begin/end pair runs asynchronously against the cloud client. A successful commit
            // hands control back to the upload job, and any exception from the end call is logged
            // and turned into a Failed recovery through BlockUploadFailed.
            return new CloudClientDeferredEvent(
                (callback, state) => this.CloudClient.BeginCommitPessimisticRecoveryBlock(uploadJob.BlockId.Value, completeRequest, callback, state),
                result =>
                {
                    try
                    {
                        this.CloudClient.EndCommitPessimisticRecoveryBlock(result);
                        return uploadJob.CommitSucceeded();
                    }
                    catch (Exception ex)
                    {
                        log.ErrorFormat("recover block upload failed for [{0}]: {1}.", uploadJob.BlockId.Value, ex.Message);
                        return this.BlockUploadFailed(0, ex);
                    }
                });
        }

        public Stream GetUploadSource()
        {
            lock (this.guard)
            {
                // The stream is only opened while fragments are being generated or the upload job
                // is uploading. It is the downloaded block file, opened read-only and shared for
                // reading.
                if (this.CurrentState == State.Generating || this.CurrentUploadState == FileUploadState.Uploading)
                {
                    try
                    {
                        string inputPath = blockDownloadJob.StoredPath;
                        this.uploadStream = global::Velvarel.Core.FS.File.Open(inputPath, global::Velvarel.Core.FS.FileMode.Open, global::Velvarel.Core.FS.FileAccess.Read, global::Velvarel.Core.FS.FileShare.Read);
                        return this.uploadStream;
                    }
                    catch (Exception ex)
                    {
                        // Fatal exceptions propagate, while other open failures are logged and the
                        // method falls through to return null.
                        if (ExceptionUtil.IsFatal(ex))
                        {
                            throw;
                        }

                        log.InfoFormat("Could not open block recovery file {0}{1}", Environment.NewLine, ex);
                    }
                }
                else if (this.CurrentUploadState == FileUploadState.Cancelled)
                {
                    throw new OperationCanceledException();
                }
            }

            return null;
        }

        public BlockUploadJob CreateBlockUploadJob()
        {
            if (this.CurrentState == State.Cancelled)
            {
                throw new OperationCanceledException();
            }

            // Outside Generating no upload job is created, so a late or duplicate call returns
            // null.
            if (this.CurrentState != State.Generating)
            {
                return null;
            }

            // The upload identity is derived from the downloaded file's path with a default
            // version element.
            Id = new FileUploadId(blockDownloadJob.StoredPath, default(VersionElement));

            this.blockUploadJob = new BlockUploadJob(this, RecoveryResponse.Size, blockCache, stageManager, this.BlockId.Value);

            return this.blockUploadJob;
        }

        public void FragmentIsTransferred(byte fragmentNumber)
        {
        }

        public T CreateItemEventArgs<T>(Exception failure = null, bool cancelled = false) where T : BaseItemEventArgs, new()
        {
            // Marks every event argument as a recovery event rather than an upload, whatever the
            // concrete args type.
            var eventArgs = new T
            {
                Uploading = false,
                Failure = failure,
                Cancelled = cancelled,
                Recovery = true
            };

            return eventArgs;
        }

        public void Dispose()
        {
            if (this.uploadStream != null)
            {
                this.uploadStream.Close();
                this.uploadStream = null;
            }
        }

        public BlockItemEventArgs ToBlockItemEventArgs()
        {
            return this.CreateItemEventArgs<BlockItemEventArgs>(this.Failure, this.CurrentState == State.Cancelled);
        }

        public IDeferredEvent RecoveryNotAvailable()
        {
            lock (this.guard)
            {
                // Only a job still initializing can short-circuit. After that the call is ignored.
                if (this.CurrentState != State.Initializing)
                {
                    return null;
                }

                stats.RecoveryNotNeeded = true;

                // Ending in Succeeded fires OnBlockStopped and completes the token, with
                // RecoveryNotNeeded reported in the statistics.
                this.SetState(State.Succeeded);
                return null; // should not proceed to any more events.
            }
        }

        public IDeferredEvent RecoveryInitSucceeded(BlockRecoveryResponse recoveryResponse)
        {
            // The response fields are stored before the state check, so they are populated even
            // when the call is then ignored.
            RecoveryResponse = recoveryResponse;
            BlockId = recoveryResponse.BlockId;
            Size = recoveryResponse.Size;
            ShortName = string.Format("recovery.{0}", BlockId);

            var downloadEvents = new List<IDeferredEvent>();

            lock (this.guard)
            {
                if (this.CurrentState != State.Initializing)
                {
                    return null;
                }

                // Downloading is entered before the download job is built, so callbacks raised
                // during its construction pass the Downloading checks.
                this.SetState(State.Downloading);
            }

            // For example, block id 42 gets a child cache named "42".
            this.blockCache = cacheRoot.CreateChild(BlockId.ToString());

            var block = new FileBlock
            {
                BlockId = recoveryResponse.BlockId,
                Fragments = recoveryResponse.Fragments,
                Size = recoveryResponse.Size,
                Format = recoveryResponse.Format
            };

            // The download job may append deferred events to downloadEvents and may already be
            // finished or failed when its constructor returns.
            this.blockDownloadJob = new BlockDownloadJob(this, TransferReason.PessimisticRecovery, block, this.blockCache, stageManager, downloadEvents);

            lock (guard)
            {
                // An already completed download is pushed through Reassembling into
                // BlockDownloadReassembled. The C# lock is re-entrant, so the nested lock there
                // does not deadlock.
                if (blockDownloadJob.CurrentState == BlockDownloadJob.State.Succeeded)
                {
                    this.SetState(State.Reassembling);
                    downloadEvents.Add(this.BlockDownloadReassembled(blockDownloadJob.BlockNumber));
                }
                else if (blockDownloadJob.CurrentState == BlockDownloadJob.State.Failed)
                {
                    // Any events the download job queued are dropped, because null is returned
                    // instead of the composite.
                    this.Failure = new ApplicationException("Block recovery failed during download initialization");
                    this.SetState(State.Failed);
                    return null;
                }
            }

            // Runs whatever the download job queued, plus the fragment generation event when the
            // block was ready straight away.
            return new CompositeDeferredEvent(downloadEvents);
        }

        public IDeferredEvent RecoveryInitFailed(Exception ex)
        {
            lock (this.guard)
            {
                // Unlike the other callbacks, this one records the failure whatever the current
                // state.
                this.Failure = ex;
                this.SetState(State.Failed);
            }

            return null;
        }

        public IDeferredEvent BlockDownloadReassembled(uint blockNumber)
        {
            IDeferredEvent downloadCompletedEvent = null;

            lock (this.guard)
            {
                // Reassembling is accepted for the synchronous path in RecoveryInitSucceeded. Once
                // Generating is reached, repeated notifications return null and do not queue a
                // second generation event.
                if (this.CurrentState != State.Downloading &&
                    this.CurrentState != State.Reassembling)
                {
                    return null;
                }

                this.SetState(State.Generating);
                // The job itself is the payload for the fragment generation stage, which is where
                // the upload side is expected to begin.
                downloadCompletedEvent = new SingleDeferredEvent<BlockRecoveryJob>(stageManager.FragmentGenerationEncryptedRecoveryStage, this);
            }

            return downloadCompletedEvent;
        }

        public IDeferredEvent BlockDownloadFailed(uint blockNumber, Exception failure)
        {
            lock (this.guard)
            {
                // Failures reported after downloading has finished, or after a cancel, are
                // ignored.
                if (this.CurrentState != State.Downloading)
                {
                    return null;
                }

                if (log.IsDebugEnabled)
                {
                    log.Debug(FormatRecoveryLog());
                }

                this.Failure = failure;
                this.SetState(State.Failed);
            }

            return null;
        }

        public void BlockDownloadCancelled(uint blockNumber)
        {
            lock (this.guard)
            {
                // Cancelled downloads only matter while still downloading. Otherwise the job keeps
                // its current state.
                if (this.CurrentState != State.Downloading)
                {
                    return;
                }

                if (log.IsDebugEnabled)
                {
                    log.Debug(FormatRecoveryLog());
                }

                this.SetState(State.Cancelled);
            }
        }

        public IDeferredEvent ReassemblySucceeded(string tempFileName)
        {
            throw new NotImplementedException("Block recovery doesn't reassemble files");
        }

        public IDeferredEvent ReassemblyFailed(Exception failure)
        {
            throw new NotImplementedException("Block recovery doesn't reassemble files");
        }

        public IDeferredEvent BlockUploadSucceeded(uint blockNumber, bool wasSkipped)
        {
            lock (this.guard)
            {
                // The job proceeds only when the upload job reports Succeeded, or when this job
                // was already cancelled, in which case it still ends as Succeeded.
                if ((this.CurrentUploadState != FileUploadState.Succeeded) &&
                    (CurrentState != State.Cancelled))
                {
                    return null;
                }

                if (wasSkipped)
                {
                    log.DebugFormat("skipped recovering block {0}", BlockId.Value);
                }
                else
                {
                    // update statistics
                    stats.FragmentsRecovered = RecoveryResponse.FragmentPositions.Count;
                }

                this.SetState(State.Succeeded);
                // The cache is removed only on this success path, after the state change has
                // already notified listeners.
                blockCache.Delete();
            }

            return null;
        }

        public IDeferredEvent BlockUploadFailed(uint blockNumber, Exception error)
        {
            // No state check is made here, so any current state is moved to Failed.
            lock (this.guard)
            {
                this.Failure = error;
                this.SetState(State.Failed);
            }

            return null;
        }

        public void BlockUploadCancelled(uint blockNumber)
        {
            lock (guard)
            {
                this.Failure = new OperationCanceledException("Block recovery was cancelled");
                this.SetState(State.Cancelled);
            }
        }

        public void Cancel()
        {
            lock (guard)
            {
                // Cancel only takes effect during Downloading or Reassembling. Later stages finish
                // through the upload callbacks instead.
                if (this.CurrentState != State.Reassembling &&
                    this.CurrentState != State.Downloading)
                {
                    return;
                }

                this.SetState(State.Cancelled);
            }
        }

        private void SetState(State nextState)
        {
            // Setting the current state again is a no-op, so the end-state notifications fire only
            // on an actual change.
            if (this.CurrentState != nextState)
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("block recovery [{0}]: Id={1}, State: {2} --> {3}", ShortName, BlockId.HasValue ? BlockId.Value.ToString() : "<None>", CurrentState, nextState);
                }


                // The state is assigned before notifying, so ToBlockItemEventArgs sees the new
                // state and sets its Cancelled flag from it.
                this.CurrentState = nextState;

                switch (CurrentState)
                {
                    case State.Succeeded: 
                    case State.Failed: 
                    case State.Cancelled:
                        this.Events.OnBlockStopped(ToBlockItemEventArgs());
                        this.completionToken.SetComplete(Failure, completedSynchronously: false);
                        break;
                }
            }
        }

        private string FormatRecoveryLog()
        {
            // A null block id formats as an empty string here, whereas SetState prints "<None>".
            return string.Format("block recovery [{0}]: Id={1}, State={2}", ShortName, BlockId, CurrentState);
        }
    }
}
