/*
 * Tracks one block's upload by keeping every fragment job in one of five dictionaries (pending,
 * uploading, succeeded, failed, cancelled) and moving the block from Fragmenting to Uploading and
 * then to Succeeded, Failed or Cancelled. The usual order is: constructor, InitializeFragmentJobs,
 * FragmentGenerationSucceeded or FragmentGenerationFailed, InitiatedBlockUpload, per-fragment
 * upload callbacks, and finally CommitSucceeded. A block decides its outcome only when no fragment
 * is left pending or uploading. All mutable state is changed under one lock. Follow-up work is
 * returned to the caller as IDeferredEvent objects rather than dispatched here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Velvarel.Control.Client.Model;
using Velvarel.Core;
using log4net;

namespace Velvarel.Control.Client.Pipeline.Upload
{
    /// <summary>
    /// The per-block upload state machine.
    ///    <para/>
    /// This internally manages the fragments comprising one block and running
    /// through the block states.
    /// </summary>
    /// <remarks>
    ///  NOTE:  Tested for concurrent access by multiple threads.
    /// </remarks>
    internal class BlockUploadJob : IBlockUploadContext, IFragmentGeneratorContext
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(BlockUploadJob));

        /// <summary>
        /// Guards the state and the fragment dictionaries. Cancel and CancelFragments release it
        /// before calling the stage's Cancel and each job's Cancel.
        /// </summary>
        private readonly object guard = new object();
        /// <summary>
        /// Parent cache. fragmentCache is created as a child of it and is deleted by the cancel
        /// paths, FragmentGenerationFailed, FragmentUploadFailed and CommitSucceeded.
        /// </summary>
        private readonly IFileCache cacheRoot;
        private readonly IFileCache fragmentCache;
        /// <summary>
        /// File-level owner. It supplies the id, keys, client and events, and receives this block's
        /// success, failure and cancellation calls.
        /// </summary>
        private readonly IFileUploadContext context;
        /// <summary>
        /// Its FragmentUploadStage is paired with each job in InitiatedBlockUpload and is asked to
        /// drop this block's work in CancelFragments.
        /// </summary>
        private readonly StageManager stageManager;

        private State state;

        // fragmentsDisposed is set to true once the fragment jobs have been cleaned up. Once it's set to true, the
        // fragment dictionaries should no longer be used.
        private Dictionary<byte, FragmentUploadJob> pendingFragments;
        /// <summary>
        /// A fragment number sits in one of these dictionaries at a time; callbacks move it by
        /// removing it from one and adding it to another. CleanupFragmentUploadJobs sets all five
        /// to null.
        /// </summary>
        private Dictionary<byte, FragmentUploadJob> uploadingFragments;
        private Dictionary<byte, FragmentUploadJob> succeededFragments;
        private Dictionary<byte, FragmentUploadJob> failedFragments;
        private Dictionary<byte, FragmentUploadJob> cancelledFragments;

        // NOTE: this encryption key is used with the legacy AES encryption
        private byte[] legacyEncryptionKey;
        /// <summary>
        /// Set only by CleanupFragmentUploadJobs; ThrowIfDisposed checks it.
        /// </summary>
        private bool fragmentsDisposed;
        /// <summary>
        /// Recorded by FragmentUploadFailed before its state check, so it can hold an error whose
        /// fragment was not moved. CreateFailureException uses it as the inner exception.
        /// </summary>
        private Exception lastFragmentFailure;

        /// <summary>
        /// The block starts in Fragmenting. No fragment jobs exist until InitializeFragmentJobs is
        /// called.
        /// </summary>
        public BlockUploadJob(IFileUploadContext context, uint blockNumber, uint blockSize, long blockOffset, BlockFormat format, byte[] hash, IFileCache parentCache, StageManager stageManager, ulong blockId = 0)
        {
            this.context = context;
            this.BlockNumber = blockNumber;
            this.BlockSize = blockSize;
            this.BlockOffset = blockOffset;
            this.Hash = hash;
            this.cacheRoot = parentCache;
            this.stageManager = stageManager;
            this.BlockId = blockId;
            this.state = State.Fragmenting;

            // Format is still null at this point, so the reference check in UpdateFormat sees a
            // change. That sets Format, a null legacy key and RedundantBlockSize, and cannot throw
            // because no fragments exist yet.
            this.UpdateFormat(format);

            // Five-digit padding: block 7 becomes "00007", and its fragment cache is named
            // "00007.frags".
            this.Name = BlockNumber.ToString("D5");
            LongName = string.Format("{0}:{1}", this.context.Id.ShortName, BlockNumber);

            this.fragmentCache = this.cacheRoot.CreateChild(this.Name + ".frags");

            // This runs at the end of the chained constructor. For a streaming block it therefore
            // fires before the streaming constructor renames the block and sets
            // PreviouslyEncrypted.
            this.Events.OnBlockStarting(this.ToBlockItemEventArgs());
        }

        /// <summary>
        /// A streaming block. Streaming blocks don't provide a hash until the upload is complete, at which time the
        /// hash is commited at the server. Streaming blocks are always encrypted.
        /// </summary>
        public BlockUploadJob(IFileUploadContext context, uint blockSize, IFileCache parentCache, StageManager stageManager, ulong blockId)
            : this(context, 0, blockSize, 0, BlockFormat.GetBlockFormat(2), null, parentCache, stageManager, blockId)
        {
            // The chained call passes block number 0, offset 0 and a null hash. Because Hash is
            // null, FragmentGenerationSucceeded accepts whatever block hash it is given.
            this.Name = this.BlockId.ToString();
            LongName = this.Name;
            // The readonly field can be reassigned here because this is still construction. This
            // replaces the cache made by the chained constructor; block id 42 gives
            // "recovery.42.frags".
            this.fragmentCache = this.cacheRoot.CreateChild("recovery." + Name + ".frags");
            // Only the streaming constructor sets this to true.
            this.PreviouslyEncrypted = true;
        }

        public string Name { get; private set; }

        public string LongName { get; private set; }

        public uint BlockNumber { get; private set; }

        public uint BlockSize { get; private set; }

        /// <summary>
        /// Computed in UpdateFormat as total fragment count times fragment size. For example, 12
        /// fragments of 1,000 bytes give 12,000.
        /// </summary>
        public uint RedundantBlockSize { get; private set; }

        public long BlockOffset { get; private set; }

        public BlockFormat Format { get; private set; }

        public byte[] Hash { get; private set; }

        public OverlayId AliasId { get; private set; }

        /// <summary>
        /// Block_id can be initialized empty if file is due for data backup, but not a metadata backup.
        /// </summary>
        public ulong? BlockId { get; private set; }

        /// <summary>
        /// Assigned by InitiatedBlockUpload and copied into BlockUploadResult when every fragment
        /// succeeds.
        /// </summary>
        public ulong CommitToken { get; private set; }

        /// <summary>
        /// Assigned by InitiatedBlockUpload. Its TargetResults are read when the block's last
        /// fragment finishes uploading.
        /// </summary>
        public UploadTargetSet TargetSet { get; private set; }

        public TransferReason UploadReason
        {
            get { return this.context.UploadReason; }
        }

        public ICloudControlClient CloudClient
        {
            get { return this.context.CloudClient; }
        }

        public IVelvarelClientEvents Events
        {
            get { return this.context.Events; }
        }

        public ulong FolderId
        {
            get { return this.context.FolderId; }
        }

        public byte[] CryptoKey
        {
            get
            {
                // When format is AES, the file-level key is the block key (backwards-compatible feature)
                // When format is *AES_V2, the block-level key is provided through the legacyEncryptionKey, and the
                // file-level encryption key is what the block key was encrypted with
                if (Format.Id == BlockFormat.LegacyEncryption)
                {
                    // The constructor passes no legacy key. A block left on the legacy format
                    // without calling UpdateFormat with a key therefore throws here.
                    if (legacyEncryptionKey == null)
                        throw new ArgumentException("Legacy encryption key is not available");

                    return legacyEncryptionKey;
                }

                return context.CryptoKey;
            }
        }

        public FileUploadId FileId
        {
            get { return this.context.Id; }
        }

        /// <summary>
        /// Read without taking the lock.
        /// </summary>
        public State CurrentState
        {
            get { return this.state; }
        }

        /// <summary>
        /// Callers assign this before SetState(Failed). SetState builds the OnBlockStopped
        /// arguments from this property, so the order makes the stop event carry the error.
        /// </summary>
        public Exception Failure { get; private set; }

        public bool PreviouslyEncrypted { get; private set; }

        private bool FragmentsInitialized
        {
            get
            {
                // True only from InitializeFragmentJobs until CleanupFragmentUploadJobs. An empty,
                // non-null request to InitializeFragmentJobs leaves it false.
                return this.pendingFragments != null && this.uploadingFragments != null && this.cancelledFragments != null && this.failedFragments != null && this.succeededFragments != null;
            }
        }

        public void UpdateFormat(byte format, byte[] legacyEncryptionKey = null)
        {
            // Resolves the byte id through BlockFormat.GetBlockFormat, then takes the same path as
            // the object overload.
            this.UpdateFormat(BlockFormat.GetBlockFormat(format), legacyEncryptionKey);
        }

        public void UpdateFormat(BlockFormat format, byte[] legacyEncryptionKey = null)
        {
            // Only a different instance counts as a change. Passing the current instance with a
            // new legacy key keeps the old key.
            if (!ReferenceEquals(this.Format, format))
            {
                // Fragment jobs are sized from the format when they are created, so the format is
                // locked once they exist.
                if (FragmentsInitialized)
                {
                    throw new ArgumentException("Fragments are already initialized");
                }

                this.Format = format;
                this.legacyEncryptionKey = legacyEncryptionKey;
                RedundantBlockSize = this.Format.CountTotalFragments(BlockSize) * this.Format.GetFragmentSize(this.BlockSize);

                if (Log.IsDebugEnabled && format.Id == BlockFormat.LegacyEncryption)
                    Log.Debug("using legacy block key");
            }
        }

        public ICollection<byte> InitializeFragmentJobs(ICollection<byte> fragmentsNeeded = null)
        {
            // Checked before taking the lock. Any state other than Fragmenting throws.
            if (this.state != State.Fragmenting)
            {
                throw new ArgumentException(string.Format("Cannot initialize fragments from state: {0}", this.state));
            }

            var initialized = fragmentsNeeded == null ?
                new List<byte>((int)this.Format.CountTotalFragments(BlockSize)) :
                new List<byte>(fragmentsNeeded.Count);

            // Returns without creating the dictionaries, so the block stays uninitialized and
            // GetFragments will return empty maps.
            if (fragmentsNeeded != null && fragmentsNeeded.Count < 1)
            {
                return initialized; // Nothing to do if no fragments asked for.
            }

            lock (this.guard)
            {
                this.ThrowIfDisposed();

                // A second initialization throws, even if the first one was given a different set
                // of fragment numbers.
                if (FragmentsInitialized)
                {
                    throw new ArgumentException("Fragments are already initialized");
                }

                this.pendingFragments = new Dictionary<byte, FragmentUploadJob>();
                this.succeededFragments = new Dictionary<byte, FragmentUploadJob>();
                this.uploadingFragments = new Dictionary<byte, FragmentUploadJob>();
                this.failedFragments = new Dictionary<byte, FragmentUploadJob>();
                this.cancelledFragments = new Dictionary<byte, FragmentUploadJob>();

                // Data and error-correction fragments share one size.
                var fragmentSize = this.Format.GetFragmentSize(this.BlockSize);

                var dataFragmentCount = this.Format.CountDataFragments(BlockSize);
                // Data fragments are numbered from 0. With a count of 4, numbers 0 to 3 are
                // considered.
                for (byte i = 0; i < dataFragmentCount; ++i)
                {
                    if (fragmentsNeeded == null || fragmentsNeeded.Contains(i))
                    {
                        this.AddFragmentJob(i, fragmentSize, FragmentUploadJob.Type.Data);
                        initialized.Add(i);
                    }
                }

                // Error-correction numbering starts at MinFragments, not right after the data
                // fragments. With MinFragments 4 and two error-correction fragments, the numbers
                // are 4 and 5.
                uint firstECNumber = this.Format.MinFragments;
                uint ecFragmentCount = this.Format.CountErrorCorrectionFragments(BlockSize);

                for (byte i = (byte)firstECNumber; i < firstECNumber + ecFragmentCount; ++i)
                {
                    // Numbers in fragmentsNeeded that fall outside both ranges are ignored. The
                    // returned list holds only the numbers that got a job.
                    if (fragmentsNeeded == null || fragmentsNeeded.Contains(i))
                    {
                        this.AddFragmentJob(i, fragmentSize, FragmentUploadJob.Type.ErrorCorrection);
                        initialized.Add(i);
                    }
                }
            }

            return initialized;
        }

        public Dictionary<byte, FragmentUploadJob> GetFragments(ICollection<byte> fragmentNumbers)
        {
            // The lookup searches pending, uploading, succeeded, failed and then cancelled.
            // Numbers found in none are left out. A number listed twice makes args.Add throw.
            var args = new Dictionary<byte, FragmentUploadJob>(fragmentNumbers.Count);

            lock (this.guard)
            {
                FragmentUploadJob job;

                // Before initialization or after cleanup, the dictionaries are null, so this logs
                // a warning and returns an empty map.
                if (!this.FragmentsInitialized)
                {
                    Log.WarnFormat("Cannot get fragments. State: {0}", this.state);
                    return args;
                }

                this.ThrowIfDisposed();

                foreach (var number in fragmentNumbers)
                {
                    if (this.pendingFragments.TryGetValue(number, out job))
                    {
                        args.Add(number, job);
                    }
                    else if (this.uploadingFragments.TryGetValue(number, out job))
                    {
                        args.Add(number, job);
                    }
                    else if (this.succeededFragments.TryGetValue(number, out job))
                    {
                        args.Add(number, job);
                    }
                    else if (this.failedFragments.TryGetValue(number, out job))
                    {
                        args.Add(number, job);
                    }
                    else if (this.cancelledFragments.TryGetValue(number, out job))
                    {
                        args.Add(number, job);
                    }
                }
            }

            return args;
        }

        /// <summary>
        /// Cancel works in three steps: mark the block Cancelled under the lock, cancel the
        /// fragments outside the lock, then finish the block here only if no fragment dictionaries
        /// exist.
        /// </summary>
        public void Cancel()
        {
            lock (this.guard)
            {
                // A block that already ended still reports the cancellation to the context, but
                // changes nothing else.
                if (this.state == State.Succeeded || this.state == State.Failed)
                {
                    this.context.BlockUploadCancelled(this.BlockNumber); // A file that failed meanwhile stops waiting for this block.
                    return; // Nothing to cancel.
                }

                // SetState(Cancelled) neither cleans up nor raises an event. The later steps or
                // FragmentUploadCancelled do that.
                this.SetState(State.Cancelled);
            }

            this.CancelFragments();

            lock (this.guard)
            {
                // pendingFragments is null when fragments were never initialized or
                // CleanupFragmentUploadJobs has already run. In both cases the block finishes
                // here.
                if (this.pendingFragments != null)
                {
                    return; // Wait for the fragment cancellations to complete the block.
                }

                this.fragmentCache.Delete();

                this.Events.OnBlockStopped(this.ToBlockItemEventArgs());

                this.context.BlockUploadCancelled(this.BlockNumber);
            }
        }

        /// <summary>
        /// This is called when fragment completion is called, we should have the block hash
        /// </summary>
        /// <param name="fragHashes"></param>
        /// <param name="blockHash"></param>
        /// <returns></returns>
        public IDeferredEvent FragmentGenerationSucceeded(IDictionary<byte, HashId> fragHashes, byte[] blockHash)
        {
            // Sized for one upgrade event per reported fragment.
            var upgradeEventsToDispatch = new List<IDeferredEvent>(fragHashes.Count);

            lock (this.guard)
            {
                // Any state other than Fragmenting returns null, including Uploading.
                if (this.state != State.Fragmenting)
                {
                    return null; // Cancelled case.
                }

                this.ThrowIfDisposed();

                // A hash known before fragmenting must match the one just computed. A mismatch
                // throws InvalidDataException and leaves the state unchanged.
                if (this.Hash != null && !Util.ArrayEquals(this.Hash, blockHash))
                {
                    if (Log.IsDebugEnabled)
                    {
                        Log.DebugFormat("block {0} hash is invalid: got {1}, expected {2}", this.BlockNumber,
                            Util.ByteArrayToString(blockHash), Util.ByteArrayToString(this.Hash));
                    }

                    throw new InvalidDataException(string.Format("File '{0}' has changed since last change detected (failed hash validation on block {1})", this.context.Id.FilePath, this.BlockNumber));
                }

                this.Hash = blockHash;

                FragmentUploadJob job;
                foreach (var res in fragHashes)
                {
                    // Only fragments still pending are told of their hash. Numbers that are
                    // unknown or already moved are skipped.
                    if (this.pendingFragments.TryGetValue(res.Key, out job))
                    {
                        var upgradeEvent = job.GenerationSucceeded(res.Value);
                        if (upgradeEvent != null)
                        {
                            upgradeEventsToDispatch.Add(upgradeEvent);
                        }
                    }
                }
            }

            // Raised outside the lock, after all pending fragments have been updated.
            this.Events.OnBlockFragmentsReady(this.ToBlockItemEventArgs());

            // Returns null when no job produced an upgrade event.
            return upgradeEventsToDispatch.Count > 0 ? new CompositeDeferredEvent(upgradeEventsToDispatch) : null;
        }

        /// <summary>
        /// This is called when the fragment generator encounters an error during encoding the block into fragments.
        /// If there is an error, we generally know all fragments in the batch failed.  Generate an error event
        /// and cancel all fragments in the batch in our pending and succeeded lists.
        /// </summary>
        /// <param name="batch"></param>
        /// <returns></returns>
        public IDeferredEvent FragmentGenerationFailed(FragmentBatch batch, Exception error)
        {
            FragmentUploadJob job;

            lock (this.guard)
            {
                // Only a block still Fragmenting reacts. Every other state returns null.
                if (CurrentState == State.Cancelled || this.state != State.Fragmenting)
                {
                    return null;
                }

                this.ThrowIfDisposed();

                var fragmentNumbers = batch.FragmentNumbers;

                // Pending jobs from the failed batch move to cancelled. Batch numbers not in
                // pending are left alone.
                foreach (var fragnum in fragmentNumbers)
                {
                    if (this.pendingFragments.TryGetValue(fragnum, out job))
                    {
                        this.cancelledFragments.Add(fragnum, job);
                        this.pendingFragments.Remove(fragnum);
                    }
                }

                // FragmentGenerationFailed is never called once FragmentGenerationSucceeded has happen.
                // Therefore, there are no failed or cancelled fragments at this point.
                if (this.pendingFragments.Count == 0)
                {
                    // Cleanup jobs.
                    this.fragmentCache.Delete();

                    // Failure is assigned before SetState so that the OnBlockStopped event raised
                    // there carries the error.
                    this.Failure = error;
                    this.SetState(State.Failed);

                    // When the batch covered every pending fragment, the whole block fails here.
                    // The batch's jobs are then not cancelled one by one.
                    return this.context.BlockUploadFailed(this.BlockNumber, this.Failure);
                }
            }

            // Cancel any jobs that were still queued up in the stages
            foreach (var queuedJob in this.GetFragments(batch.FragmentNumbers).Values)
            {
                // Reached only while other fragments remain pending. GetFragments finds these jobs
                // in cancelledFragments, since they were moved there above.
                queuedJob.Cancel();
            }

            return null;
        }

        /// <summary>
        /// The first successful add block request for this file in UploadJob.RemoteStateMachine will
        /// call this method to transition from the FragmentReady to the Uploading state.
        /// </summary>
        /// <param name="blockId"></param>
        /// <returns></returns>
        public IDeferredEvent InitiatedBlockUpload(ulong blockId, ulong commitToken, UploadTargetSet targetSet)
        {
            // Checked without the lock. Cancellation throws, whereas other states that are not
            // Fragmenting return null below.
            if (this.state == State.Cancelled)
            {
                throw new OperationCanceledException(string.Format("{0} cancelled--refusing to initiate block upload", this.Name));
            }

            List<IDeferredEvent> fragsToUpload;
            FragmentUploadJob job;

            lock (this.guard)
            {
                if (this.state != State.Fragmenting)
                {
                    return null;
                }

                this.ThrowIfDisposed();
                // BlockId, CommitToken and TargetSet are set once, on the first call that sees
                // Fragmenting.
                this.BlockId = blockId;
                this.CommitToken = commitToken;
                this.TargetSet = targetSet;

                fragsToUpload = new List<IDeferredEvent>(this.pendingFragments.Count);

                // Moves every pending job to uploading and wraps each with the FragmentUploadStage
                // in a deferred event. Jobs that AddFragmentJob already placed in uploading or
                // succeeded are left as they are.
                foreach (var res in this.pendingFragments)
                {
                    job = this.pendingFragments[res.Key];
                    this.uploadingFragments.Add(res.Key, job);

                    // Job is serialized across (potentially remote) devices, so we need child frag caches to exist. Delay
                    // event dispatch until after this callback completes to block the request from completing until then.
                    fragsToUpload.Add(new SingleDeferredEvent<FragmentUploadJob>(this.stageManager.FragmentUploadStage, job));
                }

                this.pendingFragments.Clear();
                // Later calls see Uploading and return null, so the fragments are handed out only
                // once.
                this.SetState(State.Uploading);
            }

            Log.InfoFormat("{0} using {1}", this.LongName, this.TargetSet);
            // The returned composite dispatches each wrapped event in turn.
            return new CompositeDeferredEvent(fragsToUpload);
        }

        public IDeferredEvent FragmentUploadSucceeded(byte fragmentNumber)
        {
            // Fire at least one notification after fragment is completed.
            this.context.FragmentIsTransferred(fragmentNumber);
            // FragmentIsTransferred has already been called by this point, before any state check,
            // so it runs even for a block that has ended.
            FragmentUploadJob job;

            lock (this.guard)
            {
                // A block that has Succeeded or Failed ignores late successes.
                if (this.state != State.Uploading && this.state != State.Fragmenting && this.state != State.Cancelled)
                {
                    return null;
                }

                this.ThrowIfDisposed();

                // A success for a fragment that is not uploading, such as a duplicate callback,
                // returns null.
                if (!this.uploadingFragments.TryGetValue(fragmentNumber, out job))
                {
                    return null;
                }

                this.uploadingFragments.Remove(fragmentNumber);
                this.succeededFragments.Add(fragmentNumber, job);

                // The outcome is decided only when nothing is pending or uploading. Example: 3
                // fragments succeeded with 100 bytes each and 1 was cancelled after 40 bytes.
                // BytesTransferredAndUsed is 300 and BytesTransferredUnnecessarily is 40.
                if ((this.pendingFragments.Count == 0) && (this.uploadingFragments.Count == 0))
                {
                    var result = new BlockUploadResult
                    {
                        BlockCommitToken = this.CommitToken,
                        FragmentsUploaded = new Dictionary<byte, FragmentUploadResult>(this.succeededFragments.Count),
                        TargetResults = this.TargetSet.TargetResults,
                        BytesTransferredAndUsed = this.succeededFragments.Values.Sum(x => x.BytesTransferred),
                        BytesTransferredUnnecessarily = this.cancelledFragments.Values.Sum(x => x.BytesTransferred) + this.failedFragments.Values.Sum(x => x.BytesTransferred), // Counts any cancelled or failed fragments.
                        Reason = this.UploadReason
                    };

                    foreach (var succeeded in this.succeededFragments.Values)
                    {
                        result.FragmentsUploaded[succeeded.FragmentNumber] = new FragmentUploadResult
                        {
                            FragmentPosition = succeeded.FragmentNumber,
                            TargetId = succeeded.FinalTarget.TargetId,
                            Receipt = succeeded.FinalTargetReceipt
                        };
                    }

                    // The state stays Uploading here. CommitSucceeded later moves the block to
                    // Succeeded.
                    if (this.cancelledFragments.Count == 0 && this.failedFragments.Count == 0)
                    {
                        // Now that all fragments have been uploaded, move the block to remote uploaded, clear its fragment
                        // list, and schedule it to be committed.
                        return this.context.GetCommitBlockEvent(this, result);
                    }

                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug(this.FormatUploadFailure());
                    }

                    // One cancelled or failed fragment fails the whole block, even if every other
                    // fragment succeeded. This route is also taken in the Cancelled state, so the
                    // block then ends Failed.
                    this.Failure = this.CreateFailureException();

                    this.SetState(State.Failed);
                    return this.context.BlockUploadFailed(this.BlockNumber, this.Failure);
                }
            }

            return null;
        }

        /// <summary>
        /// Failures can happen either when we failed to reach one or more targets or failure to stage data in
        /// the datacache.  In case of failed to reach target failures, StorageException must
        /// be provided with errorProperties that contains a map of what targets we tried to reach, the
        /// ip addresses of these targets and the exception that each caused.
        /// </summary>
        /// <param name="error"></param>
        public IDeferredEvent FragmentUploadFailed(byte fragmentNumber, Exception error)
        {
            FragmentUploadJob job;

            lock (this.guard)
            {
                // C# locks are reentrant, so the FragmentUploadCancelled call below can take the
                // same guard again.
                this.lastFragmentFailure = error;

                if (this.state != State.Uploading && this.state != State.Fragmenting)
                {
                    // In the Cancelled state, a fragment failure is counted as that fragment's
                    // cancellation.
                    if (this.state == State.Cancelled)
                    {
                        this.FragmentUploadCancelled(fragmentNumber);
                    }

                    return null;
                }

                this.ThrowIfDisposed();

                // A failure for a fragment that is not uploading is ignored.
                if (!this.uploadingFragments.TryGetValue(fragmentNumber, out job))
                {
                    return null;
                }

                this.uploadingFragments.Remove(fragmentNumber);
                this.failedFragments.Add(fragmentNumber, job);

                // Once nothing is outstanding, any failed fragment fails the block, whatever the
                // other fragments' results.
                if ((this.pendingFragments.Count == 0) && (this.uploadingFragments.Count == 0))
                {
                    // No other fragments are uploading, now we can remove ourselves
                    this.Failure = this.CreateFailureException();

                    // SetState(Failed) nulls the dictionaries and raises OnBlockStopped with the
                    // Failure just assigned.
                    this.SetState(State.Failed);
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug(this.FormatUploadFailure());
                    }

                    this.fragmentCache.Delete();

                    return this.context.BlockUploadFailed(this.BlockNumber, this.Failure);
                }
            }

            return null;
        }

        public void FragmentUploadCancelled(byte fragmentNumber)
        {
            FragmentUploadJob job;

            lock (this.guard)
            {
                // Succeeded and Failed blocks ignore the call, as do blocks whose dictionaries
                // were already cleaned up by a terminal transition.
                if (this.state != State.Uploading && this.state != State.Fragmenting && this.state != State.Cancelled)
                {
                    return;
                }

                this.ThrowIfDisposed();

                // Moves the fragment from pending or uploading to cancelled. The completion check
                // below runs even when the number was in neither.
                if (this.pendingFragments.TryGetValue(fragmentNumber, out job))
                {
                    this.pendingFragments.Remove(fragmentNumber);
                    this.cancelledFragments.Add(fragmentNumber, job);
                }
                else if (this.uploadingFragments.TryGetValue(fragmentNumber, out job))
                {
                    this.uploadingFragments.Remove(fragmentNumber);
                    this.cancelledFragments.Add(fragmentNumber, job);
                }

                // The block ends Cancelled once nothing is outstanding, even if Cancel was never
                // called on the block.
                if ((this.pendingFragments.Count == 0) && (this.uploadingFragments.Count == 0))
                {
                    this.SetState(State.Cancelled);

                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug(this.FormatUploadFailure());
                    }

                    // Cleanup is done here explicitly because SetState only cleans up on Succeeded
                    // or Failed.
                    this.CleanupFragmentUploadJobs();

                    // The event is built after the state change, so its cancelled flag is true.
                    this.Events.OnBlockStopped(this.ToBlockItemEventArgs());

                    this.fragmentCache.Delete();
                    this.context.BlockUploadCancelled(this.BlockNumber);
                }
            }
        }

        public IDeferredEvent CommitSucceeded()
        {
            lock (this.guard)
            {
                // Only an Uploading block can succeed. Cancelled or failed blocks return null.
                if (this.state != State.Uploading)
                {
                    return null; // Cancelled case.
                }

                this.fragmentCache.Delete();
                // SetState(Succeeded) cleans up the fragment dictionaries and raises
                // OnBlockStopped. The context is notified after the lock is released.
                this.SetState(State.Succeeded);
            }

            // Fire a BlockSucceeded event
            return this.context.BlockUploadSucceeded(this.BlockNumber, false);
        }

        public override string ToString()
        {
            // For example: "block 3 in file <path> (<size string>)".
            return string.Format("block {0} in file {1} ({2})", this.BlockNumber, this.context.Id.FilePath,
                Util.GetSizeString(this.BlockSize));
        }

        /// <summary>
        /// Builds a snapshot under the lock. The block fields come from this job, and the fragments
        /// come from one dictionary chosen by the state.
        /// </summary>
        public FileBlock ToFileBlock()
        {
            IDictionary<byte, FragmentUploadJob> fragments = null;
            FileBlock block;

            lock (this.guard)
            {
                block = new FileBlock { Format = this.Format.Id, Number = this.BlockNumber, Size = BlockSize, Hash = this.Hash };

                switch (this.state)
                {
                    // While Fragmenting, only pending jobs are included, not jobs that
                    // AddFragmentJob placed directly in uploading or succeeded.
                    case State.Fragmenting:
                        fragments = this.pendingFragments;
                        break;
                    case State.Uploading:
                        fragments = this.uploadingFragments;
                        break;
                    case State.Succeeded:
                        fragments = this.succeededFragments;
                        break;
                }

                // Failed and Cancelled blocks, and null or empty dictionaries, leave
                // block.Fragments unset.
                if (fragments != null && fragments.Any())
                {
                    block.Fragments = new Dictionary<byte, Fragment>(fragments.Count);
                    foreach (var frag in fragments.Values)
                    {
                        block.Fragments.Add(frag.FragmentNumber, frag.ToFragment());
                    }
                }
            }

            return block;
        }

        public FragmentItemEventArgs CreateFragmentItemEventArgs(Exception failure = null, bool cancelled = false)
        {
            // Context-built arguments with this block's number added.
            var result = this.context.CreateItemEventArgs<FragmentItemEventArgs>(failure, cancelled);
            result.BlockNumber = BlockNumber;

            return result;
        }

        private Exception CreateFailureException()
        {
            // Example message: "block 3 failed with 1 failed and 2 cancelled fragments". It reads
            // the dictionaries, so it must run before cleanup.
            return new ApplicationException(string.Format("block {0} failed with {1} failed and {2} cancelled fragments",
                this.BlockNumber, this.failedFragments.Count, this.cancelledFragments.Count), this.lastFragmentFailure);
        }

        private BlockItemEventArgs ToBlockItemEventArgs()
        {
            // The cancelled flag is derived from the current state. Failure is null unless a
            // failure path has set it.
            var result = this.context.CreateItemEventArgs<BlockItemEventArgs>(this.Failure, this.state == State.Cancelled);
            result.BlockNumber = this.BlockNumber;
            result.BlockSize = this.BlockSize;
            result.RedundantBlockSize = this.RedundantBlockSize;
            // The count is the format's total for this block size, not the number of jobs actually
            // created.
            result.FragmentCount = this.Format.CountTotalFragments(this.BlockSize);

            return result;
        }

        /// <summary>
        /// Every caller in this class holds guard. Setting the current state again does nothing and
        /// raises no event.
        /// </summary>
        private void SetState(State nextState)
        {
            if (this.state != nextState)
            {
                Log.DebugFormat("upload block [{0}:{1}]: state: {2} --> {3}.", this.context.ShortName, this.BlockNumber, this.state, nextState);
                this.state = nextState;

                switch (this.state)
                {
                    // Only these two terminal states clean up and raise OnBlockStopped here.
                    // Cancelled is finished by its callers.
                    case State.Succeeded:
                    case State.Failed:
                        this.CleanupFragmentUploadJobs();
                        this.Events.OnBlockStopped(this.ToBlockItemEventArgs());
                        break;
                }
            }
        }

        private void CleanupFragmentUploadJobs()
        {
            // After this, FragmentsInitialized is false and ThrowIfDisposed throws. The jobs
            // themselves are not cancelled, only no longer referenced.
            this.fragmentsDisposed = true;

            this.pendingFragments = null;
            this.succeededFragments = null;
            this.cancelledFragments = null;
            this.uploadingFragments = null;
            this.failedFragments = null;
        }

        private void AddFragmentJob(byte fragmentNumber, uint fragmentSize, FragmentUploadJob.Type fragmentType)
        {
            var job = new FragmentUploadJob(this, fragmentNumber, fragmentType, fragmentSize, this.fragmentCache);

            // The new job's own state picks its dictionary: Generating goes to pending, Succeeded
            // to succeeded, and any other state to uploading.
            if (job.CurrentState == FragmentUploadJob.State.Generating)
            {
                this.pendingFragments.Add(job.FragmentNumber, job);
            }
            else if (job.CurrentState == FragmentUploadJob.State.Succeeded)
            {
                this.succeededFragments.Add(job.FragmentNumber, job);
            }
            else
            {
                this.uploadingFragments.Add(job.FragmentNumber, job);
            }
        }

        private string FormatUploadFailure()
        {
            // Gives counts only while the dictionaries exist. Otherwise it prints the "fragments
            // not ready" form.
            if (this.FragmentsInitialized)
            {
                return string.Format("upload block [{0}]: {1}, fragment counts: {2} successful, {3} failed, {4} cancelled",
                    this.LongName, this.CurrentState, this.succeededFragments.Count, this.failedFragments.Count, this.cancelledFragments.Count);
            }

            return string.Format("upload block [{0}]: {1}, fragments not ready", this.LongName, this.CurrentState);
        }

        private void CancelFragments()
        {
            // Takes a snapshot of pending and uploading jobs under the lock, so the cancellations
            // below run without holding it.
            List<FragmentUploadJob> jobs = null;

            lock (this.guard)
            {
                // Blocks that have already ended have nothing to cancel.
                if (this.CurrentState == State.Succeeded || this.CurrentState == State.Failed)
                {
                    return; // Nothing to cancel.
                }

                if (this.FragmentsInitialized)
                {
                    jobs = this.pendingFragments.Select(e => e.Value).ToList();
                    jobs.AddRange(this.uploadingFragments.Select(e => e.Value));
                }
            }

            // If job wasn't in the pending or uploading list, it either succeeded, failed, or is currently being encoded.
            // Remove the job if it is encoding
            this.stageManager.FragmentUploadStage.Cancel(this);

            // Cancel any fragment job that is still queued for upload, and the internal counters will trigger blocks to be cancelled when all pending fragments are done cancelling (smarts in OnFragment*)
            if (jobs != null)
            {
                foreach (var job in jobs)
                {
                    // Each job is cancelled outside the lock. The block completes through
                    // FragmentUploadCancelled once nothing remains pending or uploading.
                    job.Cancel();
                }
            }
        }

        private void ThrowIfDisposed()
        {
            // Reports the fragment dictionaries as disposed once CleanupFragmentUploadJobs has
            // run.
            if (this.fragmentsDisposed)
            {
                throw new ObjectDisposedException("pendingFragments", "fragments have been disposed");
            }
        }

        /// <summary>
        /// Fragmenting is the initial state, Uploading is set by InitiatedBlockUpload, and the
        /// other three are terminal.
        /// </summary>
        public enum State
        {
            Fragmenting,
            Uploading,
            Succeeded,
            Failed,
            Cancelled
        }

    }
}
