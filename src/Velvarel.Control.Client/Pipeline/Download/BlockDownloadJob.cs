/*
 * Tracks the download of one block by creating a fragment job for each fragment record and filing
 * each job under its fragment number in one of four maps: pending, succeeded, failed or cancelled.
 * Fragment callbacks move jobs out of pending under a lock. Once the succeeded count reaches the
 * data fragment count, the rest are cancelled, per-fragment results are reported to the cloud
 * client, and a deferred event hands the block to the reassemble stage. If pending runs out first,
 * the block fails through the parent context. Reassembly callbacks then import the rebuilt file
 * into the cache or fail, and every state change goes through SetState, which raises the block
 * events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Velvarel.Control.Client.Model;
using Velvarel.Core;
using Velvarel.Core.Configuration;
using Velvarel.Core.FS;
using Velvarel.Core.Log;
using Velvarel.Core.Seda;
using log4net;

namespace Velvarel.Control.Client.Pipeline.Download
{
    /// <summary>
    /// The download job for a block, which manages the download of it's fragment, as well
    /// as the reassembly of the block (by delegating to the FragmentDownloadJob and
    /// ReassemblyJob, respectively).
    ///
    /// It computes the appropriate fragment size, calculates the right hash ID's, and creates
    /// the necessary FragmentDownloadJob's based on the given block model.
    ///
    /// It keeps track of which FragmentDownloadJob's are succeeding, failing, or canceled, and
    /// determines whether there are enough succeeding fragments to go ahead with reassembling the
    /// block, or if it needs to fail due to not being able to download enough fragments.
    ///
    /// It also cancels all remaining FragmentDownloadJob's once we have enough fragments to
    /// reassemble the block.
    /// </summary>
    class BlockDownloadJob : Event
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(BlockDownloadJob));

        /// <summary>
        /// Holds finished blocks under CacheName; reassembled temp files are imported here.
        /// </summary>
        private readonly IFileCache cacheRoot;
        /// <summary>
        /// Assigned only when the block is not already cached, so it stays null on that path; no
        /// later method that deletes it can run there, because they need Downloading or
        /// Reassembling.
        /// </summary>
        private readonly IFileCache fragmentCache;
        private readonly IBlockDownloadContext parentJob;
        /// <summary>
        /// Each fragment job lives in exactly one of these four maps, keyed by fragment number; Add
        /// throws on a duplicate number.
        /// </summary>
        private readonly Dictionary<byte, FragmentDownloadJob> pendingFragments = new Dictionary<byte, FragmentDownloadJob>();
        private readonly Dictionary<byte, FragmentDownloadJob> succeededFragments = new Dictionary<byte, FragmentDownloadJob>();
        private readonly Dictionary<byte, FragmentDownloadJob> failedFragments = new Dictionary<byte, FragmentDownloadJob>();
        private readonly Dictionary<byte, FragmentDownloadJob> cancelledFragments = new Dictionary<byte, FragmentDownloadJob>();

        private readonly StageManager pipeline;
        /// <summary>
        /// Protects the four maps and the state; every callback checks the state and moves
        /// fragments while holding it.
        /// </summary>
        private readonly object guard = new object();

        /// <summary>
        /// Starts as Downloading, since that is the enum's first and therefore default value.
        /// </summary>
        private State state;

        /// <summary>
        /// An exception for when the block hash, derived from the block's fragments, doesn't match the block hash
        /// specified in the file metadata.
        /// </summary>
        [Serializable]
        public class DecodeHashMismatchException : ApplicationException
        {
            /// <summary>
            /// The message puts the computed hash first and the expected one second, both rendered
            /// by Util.ByteArrayToString.
            /// </summary>
            public DecodeHashMismatchException(byte[] expectedValue, byte[] incorrectValue)
                : base(string.Format("hash {0} does not match {1}", Util.ByteArrayToString(incorrectValue), Util.ByteArrayToString(expectedValue)))
            {
                ExpectedValue = expectedValue;
                IncorrectValue = incorrectValue;
            }

            public byte[] ExpectedValue { get; private set; }
            public byte[] IncorrectValue { get; private set; }
        }

        /// <summary>
        /// An exception for when we couldn't download block because we didn't have enough of it's fragments.
        /// </summary>
        [Serializable]
        public class BlockDownloadException : Exception
        {
            /// <summary>
            /// For example, 3 successes against 5 required gives "only 3 of 5 fragments
            /// successfully downloaded for the block".
            /// </summary>
            public BlockDownloadException(int downloadedFragments, int requiredFragments)
                : base(string.Format("only {0} of {1} fragments successfully downloaded for the block", downloadedFragments, requiredFragments))
            {
                DownloadedFragments = downloadedFragments;
                RequiredFragments = requiredFragments;
            }

            public int DownloadedFragments { get; private set; }
            public int RequiredFragments { get; private set; }
        }

        public enum State
        {
            Downloading,
            Reassembling,
            Succeeded,
            Failed,
            Cancelled,
        }

        /// <summary>
        /// Copies block metadata and sizes, then either finishes at once from the cache or starts
        /// one fragment job per fragment record. If nothing is left to do, it sorts the outcome
        /// before returning. Fragment jobs that start reassembly put their event into
        /// pendingEvents, because a constructor cannot return one.
        /// </summary>
        public BlockDownloadJob(IBlockDownloadContext parentJob, TransferReason downloadReason, FileBlock blockRecord, IFileCache fileCache, StageManager pipeline, IList<IDeferredEvent> pendingEvents)
        {
            this.parentJob = parentJob;
            this.DownloadReason = downloadReason;
            this.cacheRoot = fileCache;
            this.pipeline = pipeline;

            this.BlockId = blockRecord.BlockId;
            this.BlockNumber = blockRecord.Number;
            this.Size = this.BlockSize = blockRecord.Size;
            this.Hash = blockRecord.Hash;
            this.DecryptionKey = parentJob.CryptoKey;
            this.Format = BlockFormat.GetBlockFormat(blockRecord.Format);
            // Reassembly needs only the data fragments; the redundant size counts every fragment
            // at the format's fragment size, so 8 total fragments of 64 bytes give 512.
            this.RequiredFragmentCount = (uint) this.Format.CountDataFragments(this.BlockSize);
            this.RedundantBlockSize = this.Format.CountTotalFragments(this.BlockSize) * this.Format.FragmentSize;

            // FullName is only for logs, for example "short:42" for block 42.
            this.FullName = string.Format("{0}:{1}", this.parentJob.ShortName, this.BlockNumber);
            // The block number is zero-padded to five digits, so block 42 with id 900 is cached as
            // "00042.900".
            this.CacheName = string.Format("{0}.{1}", this.BlockNumber.ToString("D5"), blockRecord.BlockId);

            // The start event is raised before the legacy hash check, so an invalid legacy hash
            // throws after the block has already been announced.
            Events.OnBlockStarting(this.ToBlockItemEventArgs());

            //overrides for legacy blocks
            if (Format.Id == BlockFormat.LegacyEncryption && Hash != null)
            {
                if (Hash.Length != 32)
                {
                    throw new ArgumentException(string.Format("download block [{0}]: invalid legacy hash length: {1}", FullName, Hash.Length));
                }

                DecryptionKey = Hash;
                Log.DebugFormat("download block [{0}]: using legacy block format", FullName);
            }

            // if the block is already in the cache, we can stop here
            if (this.cacheRoot.HasFile(this.CacheName))
            {
                if (Log.IsDebugEnabled)
                {
                    Log.DebugFormat("download block {0} already in cache.", FullName);
                }

                SetState(State.Succeeded);
                return;
            }

            // compute the size pre-erasure fragments
            var fragSize = this.Format.GetFragmentSize(this.BlockSize);

            // Fragments go into a child cache named after the block; it is deleted after a
            // successful reassembly or after a hash mismatch.
            this.fragmentCache = cacheRoot.CreateChild(CacheName + ".frags");

            //get hash ids for all data fragments
            var hashIds = blockRecord.Fragments.ToDictionary(r => r.Key, r => r.Value.Hash);
            // Only legacy blocks derive an overlay id from the fragment hashes and block size; all
            // other formats pass OverlayId.MinValue.
            var overlayId = Format.Id == BlockFormat.LegacyEncryption
                                       ? new OverlayId(Format.DeriveBlockId(hashIds, BlockSize))
                                       : OverlayId.MinValue;

            // start down fragments (including redundant ones)
            foreach (var fragment in blockRecord.Fragments.Values)
            {
                // A fragment job can already be Succeeded or Failed when its constructor returns,
                // so its state is read at once to file it in the right map.
                var fragmentJob = new FragmentDownloadJob(this, blockRecord.BlockId, overlayId, fragment, fragSize, fragmentCache, this.pipeline, pendingEvents);

                if (fragmentJob.CurrentState == FragmentDownloadJob.State.Succeeded)
                    succeededFragments.Add(fragmentJob.FragmentNumber, fragmentJob);
                else if (fragmentJob.CurrentState == FragmentDownloadJob.State.Failed)
                    failedFragments.Add(fragmentJob.FragmentNumber, fragmentJob);
                else
                    pendingFragments.Add(fragmentJob.FragmentNumber, fragmentJob);
            }

            //just in case we already had enough fragments to reassemble the block
            if (succeededFragments.Count >= RequiredFragmentCount)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.DebugFormat("download block [{0}]: already enough fragments cached, skipping to reassembly.", FullName);
                }

                // we don't need no stinking pending fragments...
                foreach (var pendingFragment in pendingFragments)
                {
                    pendingFragment.Value.Cancel(DownloadFragmentResult.CanceledNotNeeded, true);
                    // Jobs are moved to cancelled here as well, so the later log and any callbacks
                    // from them see them as no longer pending.
                    cancelledFragments.Add(pendingFragment.Key, pendingFragment.Value);
                }
                pendingFragments.Clear();

                SetState(State.Reassembling);
                LogDownloadResults();

                // The reassemble event is queued in the caller's list rather than dispatched here.
                pendingEvents.Add(new SingleDeferredEvent<BlockDownloadJob>(this.pipeline.BlockReassembleStage, this));
            }
            else if (pendingFragments.Count == 0)
            {
                // uh-oh. we don't have enough fragments, and we have no fragment downloads
                // in process. This can happen if the downloader couldn't find someone to
                // download from for any of the fragments
                if (Log.IsDebugEnabled)
                {
                    Log.DebugFormat("download block [{0}]: all missing fragments have null endpoints.", FullName);
                }

                SetState(State.Failed);
                LogDownloadResults();
            }
        }

        /// <summary>
        /// The calling control's reason for downloading the block. 
        /// If the reason is be User, the control will report usage.
        /// If the reason is other (such as Opportunistic caching), the control will not report usage.
        /// </summary>
        public TransferReason DownloadReason { get; private set; }

        public ulong BlockId { get; private set; }
        public uint BlockNumber { get; private set; }
        public uint BlockSize { get; private set; }
        public uint RedundantBlockSize { get; private set; }
        public byte[] Hash { get; private set; }
        public byte[] DecryptionKey { get; private set; }
        public BlockFormat Format { get; private set; }
        public uint RequiredFragmentCount { get; private set; }
        public string CacheName { get; private set; }

        public string FullName { get; private set; }

        public ICloudControlClient CloudClient { get { return this.parentJob.CloudClient; } }
        public IVelvarelClientEvents Events { get { return this.parentJob.Events; } }
        public State CurrentState { get { return this.state; } }

        /// <summary>
        /// Each access calls EnsureTempRoot again rather than caching the path.
        /// </summary>
        public string TempFolder { get { return cacheRoot.EnsureTempRoot(); } }
        public string StoredPath { get { return Path.Combine(cacheRoot.EnsureStorageRoot(), CacheName); } }

        /// <summary>
        /// Returns a copy taken under the lock, or null rather than an empty list when nothing is
        /// pending; the succeeded property below behaves the same way.
        /// </summary>
        public List<FragmentDownloadJob> PendingFragments
        {
            get
            {
                lock (guard)
                {
                    if (pendingFragments != null && pendingFragments.Count > 0)
                    {
                        return new List<FragmentDownloadJob>(pendingFragments.Values);
                    }
                }

                return null;
            }
        }

        public List<FragmentDownloadJob> SucceededFragments
        {
            get
            {
                lock (guard)
                {
                    if (succeededFragments != null && succeededFragments.Count > 0)
                    {
                        return new List<FragmentDownloadJob>(succeededFragments.Values);
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Notify the block job that the given fragment has been successfully downloaded. This
        /// method will add the fragment to the set of successful downloads, and then determine if
        /// we have enough successful fragments to begin reassembling the block.
        /// </summary>
        /// <param name="fragmentNumber">the fragment number that completed successfully.</param>
        /// <param name="cancelOtherFragmentsInBlock">if true, the parent job should cancel pending fragments in other blocks.</param>
        /// <returns>the reassemble event to put onto the event queue if we're ready to reassemble, null otherwise</returns>
        public IDeferredEvent FragmentSucceeded(byte fragmentNumber, out bool cancelOtherFragmentsInBlock)
        {
            // The parent is told before the lock and the state check, so it hears about late or
            // unknown fragments too.
            parentJob.FragmentIsTransferred(fragmentNumber);
            cancelOtherFragmentsInBlock = false;

            IDeferredEvent result = null;
            List<FragmentDownloadJob> remainingPendingFragments = null;

            lock (guard)
            {
                // Notifications after the block leaves Downloading, or for a number that is not
                // pending, are ignored and return null.
                if (CurrentState != State.Downloading)
                    return result;

                FragmentDownloadJob fragmentJob;
                if (!this.pendingFragments.TryGetValue(fragmentNumber, out fragmentJob))
                    return result;

                this.pendingFragments.Remove(fragmentNumber);
                this.succeededFragments.Add(fragmentNumber, fragmentJob);

                // if there are enough successful fragments, let's cancel the remaining pending fragments
                // and move on to the reassemble phase
                if (this.succeededFragments.Count >= RequiredFragmentCount)
                {
                    if (this.pendingFragments.Count > 0)
                    {
                        remainingPendingFragments = new List<FragmentDownloadJob>(this.pendingFragments.Values);

                        // move pending -> cancelled
                        foreach (var pendingFragment in this.pendingFragments)
                            this.cancelledFragments.Add(pendingFragment.Key, pendingFragment.Value);

                        this.pendingFragments.Clear();
                    }

                    // report block result back to the cloud
                    var blockResult = new BlockDownloadResult
                    {
                        TargetResults = this.succeededFragments.Concat(this.cancelledFragments).Concat(this.failedFragments).ToDictionary(x => x.Value.FragmentNumber, x => x.Value.Result),
                        Reason = DownloadReason,
                        BytesTransferredAndUsed = this.succeededFragments.Values.Sum(x => x.BytesTransferred),
                        BytesTransferredUnnecessarily = this.cancelledFragments.Values.Sum(x => x.BytesTransferred) + this.failedFragments.Values.Sum(x => x.BytesTransferred),
                    };

                    Func<AsyncCallback, object, IAsyncResult> begin = (callback, asyncState)
                        => CloudClient.BeginReportBlockDownloadResult(this.parentJob.FolderId, BlockId, blockResult, callback, state);
                    // The deferred event begins the cloud report and returns the reassemble event
                    // when it completes. Non-fatal report errors are only logged, so reassembly
                    // goes ahead even if the report fails.
                    result = new CloudClientDeferredEvent(begin, asyncResult =>
                    {
                        try
                        {
                            CloudClient.EndReportBlockDownloadResult(asyncResult);
                        }
                        catch (Exception e)
                        {
                            if (e.IsFatal())
                                throw;

                            ExceptionLogger.WarnWithException(Log, e, "Complete block download failed for [{0}]", BlockId);
                        }

                        return new SingleDeferredEvent<BlockDownloadJob>(this.pipeline.BlockReassembleStage, this);
                    });
                    // Only this path asks the caller to cancel pending fragments elsewhere.
                    cancelOtherFragmentsInBlock = true;
                    SetState(State.Reassembling);
                }
                else if (this.pendingFragments.Count == 0)
                {
                    SetState(State.Failed);
                    result = this.parentJob.BlockDownloadFailed(this.BlockNumber, new BlockDownloadException(this.succeededFragments.Count, (int)RequiredFragmentCount));
                }
            }

            // cancel any remaining, pending fragments outside the lock
            if (remainingPendingFragments != null)
            {
                foreach (var remainingFragment in remainingPendingFragments)
                    remainingFragment.Cancel(DownloadFragmentResult.CanceledNotNeeded, false);   // don't need to hurry this along
            }

            // Results are logged only when this call ended the download phase, in either
            // direction.
            if (result != null)
            {
                LogDownloadResults();
            }

            return result;
        }

        /// <summary>
        /// Moves a pending fragment to failed and fails the block only when nothing is pending.
        /// While Downloading, succeeded is always below the required count, because reaching it
        /// leaves Downloading. The logging and the parent call happen after the lock is released.
        /// </summary>
        public IDeferredEvent FragmentFailed(byte fragmentNumber, Exception failure)
        {
            bool fail = false;
            FragmentDownloadJob fragmentJob;

            lock (guard)
            {
                if (CurrentState != State.Downloading)
                    return null;

                if (!this.pendingFragments.TryGetValue(fragmentNumber, out fragmentJob))
                    return null;

                this.pendingFragments.Remove(fragmentNumber);
                this.failedFragments.Add(fragmentNumber, fragmentJob);

                if (this.pendingFragments.Count == 0)
                {
                    SetState(State.Failed);
                    fail = true;
                }
            }

            if (fail)
            {
                LogDownloadResults();
                return this.parentJob.BlockDownloadFailed(this.BlockNumber, new BlockDownloadException(this.succeededFragments.Count, (int)RequiredFragmentCount));
            }

            return null;
        }

        /// <summary>
        /// Moves a pending fragment to cancelled; cancelling the last pending fragment cancels the
        /// block and notifies the parent, with no event returned.
        /// </summary>
        public void FragmentCancelled(byte fragmentNumber)
        {
            bool cancel = false;
            FragmentDownloadJob fragmentJob;
            lock (guard)
            {
                if (CurrentState != State.Downloading)
                    return;

                if (!this.pendingFragments.TryGetValue(fragmentNumber, out fragmentJob))
                    return;

                this.pendingFragments.Remove(fragmentNumber);
                this.cancelledFragments.Add(fragmentNumber, fragmentJob);

                if (this.pendingFragments.Count == 0)
                {
                    SetState(State.Cancelled);
                    cancel = true;
                }
            }

            if (cancel)
            {
                LogDownloadResults();
                this.parentJob.BlockDownloadCancelled(this.BlockNumber);
            }
        }

        /// <summary>
        /// Notify the block job that block reassembly has succeeded
        /// </summary>
        public IDeferredEvent ReassemblySucceeded(string tempFileName)
        {
            // Returns null if the block is no longer Reassembling, for example after Cancel.
            // Otherwise the temp file is imported under CacheName before Succeeded is set, and
            // then the fragment files are removed.
            lock (guard)
            {
                if (this.CurrentState != State.Reassembling)
                    return null;

                this.cacheRoot.ImportFileFromTemp(tempFileName, this.CacheName);
                SetState(State.Succeeded);

                this.fragmentCache.Delete();
            }

            // The parent is notified outside the lock.
            return this.parentJob.BlockDownloadReassembled(this.BlockNumber);
        }

        /// <summary>
        /// Fails a reassembling block. Only a hash mismatch deletes the cached fragments; other
        /// failures leave them in place.
        /// </summary>
        public IDeferredEvent ReassemblyFailed(Exception failure)
        {
            lock (guard)
            {
                if (this.CurrentState != State.Reassembling)
                    return null;

                SetState(State.Failed);

                if (failure is DecodeHashMismatchException)
                    this.fragmentCache.Delete();
            }

            return this.parentJob.BlockDownloadFailed(BlockNumber, failure);
        }

        /// <summary>
        /// Cancel the block download (and any pending fragment downloads)
        /// </summary>
        public void Cancel()
        {
            List<FragmentDownloadJob> pendingFragmentsForCancel = null;

            lock (guard)
            {
                if (CurrentState != State.Reassembling && CurrentState != State.Downloading)
                    return;

                SetState(State.Cancelled);

                // cancel pending fragments
                if (pendingFragments.Count > 0)
                {
                    pendingFragmentsForCancel = new List<FragmentDownloadJob>(pendingFragments.Values);
                    pendingFragments.Clear();

                    // move pending -> cancelled
                    foreach (var fragment in pendingFragmentsForCancel)
                        cancelledFragments.Add(fragment.FragmentNumber, fragment);
                }
            }

            if (pendingFragmentsForCancel != null)
            {
                // cancel all pending fragments outside the lock
                foreach (var fragment in pendingFragmentsForCancel)
                    fragment.Cancel(DownloadFragmentResult.CanceledSession, false);

                LogDownloadResults();
            }

            // The parent is notified whenever this call changed the state, even if no fragment was
            // pending.
            this.parentJob.BlockDownloadCancelled(BlockNumber);
        }

        /// <summary>
        /// Builds fragment event args through the parent and adds this block's number.
        /// </summary>
        public FragmentItemEventArgs CreateFragmentItemEventArgs(Exception failure = null, bool cancelled = false)
        {
            var args = this.parentJob.CreateItemEventArgs<FragmentItemEventArgs>(failure, cancelled);
            args.BlockNumber = BlockNumber;

            return args;
        }

        public BlockItemEventArgs ToBlockItemEventArgs()
        {
            // The cancelled flag is read from the current state; FragmentCount counts data and
            // redundant fragments.
            var args = this.parentJob.CreateItemEventArgs<BlockItemEventArgs>(null, state == State.Cancelled);
            args.BlockNumber = BlockNumber;
            args.BlockSize = BlockSize;
            args.RedundantBlockSize = RedundantBlockSize;
            args.FragmentCount = Format.CountTotalFragments(BlockSize);

            return args;
        }

        /// <summary>
        /// Appends ", value label" and adds the value to total only when it is positive, so 3
        /// cached becomes ", 3 cached" and zero counts are left out.
        /// </summary>
        private static void AppendNonZeroStatement(StringBuilder message, string label, int value, ref int total)
        {
            if (value > 0)
            {
                total += value;
                message.AppendFormat(", {0} {1}", value, label);
            }
        }

        /// <summary>
        /// Writes one summary line per block: counts from all four maps, broken down by each job's
        /// result. It logs a warning if the successes are below the required count, otherwise info.
        /// </summary>
        private void LogDownloadResults()
        {
            // Includes pending jobs, so a summary written while fragments are still in flight
            // still adds up to the number of jobs created.
            var total = succeededFragments.Count + failedFragments.Count + cancelledFragments.Count + pendingFragments.Count;

            var message = new StringBuilder(150);
            message.AppendFormat("[block {0}] fragment download results: {1} total, {2} required", BlockId, total, RequiredFragmentCount);

            var accountedFor = 0;
            AppendNonZeroStatement(message, "downloaded", succeededFragments.Values.Count(fragment => fragment.Result == DownloadFragmentResult.SuccessfulDownload), ref accountedFor);
            AppendNonZeroStatement(message, "cached", succeededFragments.Values.Count(fragment => fragment.Result == DownloadFragmentResult.SuccessfulInCache), ref accountedFor);
            AppendNonZeroStatement(message, "no host", failedFragments.Values.Count(fragment => fragment.Result == DownloadFragmentResult.NoHost), ref accountedFor);
            AppendNonZeroStatement(message, "not found", failedFragments.Values.Count(fragment => fragment.Result == DownloadFragmentResult.ConnectedButNotFound), ref accountedFor);
            AppendNonZeroStatement(message, "failure", failedFragments.Values.Count(fragment => fragment.Result == DownloadFragmentResult.FailedConnection), ref accountedFor);
            AppendNonZeroStatement(message, "not needed", cancelledFragments.Values.Count(fragment => fragment.Result == DownloadFragmentResult.CanceledNotNeeded), ref accountedFor);
            // Counts cancelled jobs whose result is nonetheless SuccessfulDownload.
            AppendNonZeroStatement(message, "too late", cancelledFragments.Values.Count(fragment => fragment.Result == DownloadFragmentResult.SuccessfulDownload), ref accountedFor);
            AppendNonZeroStatement(message, "canceled", cancelledFragments.Values.Count(fragment => fragment.Result == DownloadFragmentResult.CanceledSession), ref accountedFor);
            AppendNonZeroStatement(message, "not started", cancelledFragments.Values.Count(fragment => fragment.Result == DownloadFragmentResult.NotStarted), ref accountedFor);

            if (succeededFragments.Count < RequiredFragmentCount)
            {
                Log.Warn(message);
            }
            else
            {
                Log.Info(message);
            }

            // Detail for failed fragments, as host(number)->result, is built only when debug
            // logging is on.
            if (Log.IsDebugEnabled &&
                failedFragments.Count > 0)
            {
                var failedStatements = new List<string>(failedFragments.Select(fragment => string.Format("{0}({1})->{2}", fragment.Value.Host, fragment.Key, fragment.Value.Result)));
                Log.DebugFormat("Block {0} failed fragments: {1}", BlockId, string.Join(", ", failedStatements.ToArray()));
            }
        }

        /// <summary>
        /// Skips transitions to the current state, so each event fires once per change.
        /// Reassembling raises OnBlockFragmentsReady, the three end states raise OnBlockStopped,
        /// and Downloading raises nothing. Callers usually hold guard, so event handlers run under
        /// the lock.
        /// </summary>
        private void SetState(State nextState)
        {
            if (state == nextState)
                return;
            
            if (Log.IsDebugEnabled)
            {
                Log.DebugFormat("download block {0} state: {1} --> {2}.", FullName, state.ToString(), nextState.ToString());
            }

            state = nextState;
            switch (state)
            {
                case State.Reassembling:
                    this.Events.OnBlockFragmentsReady(this.ToBlockItemEventArgs());
                    break;

                case State.Succeeded:
                case State.Failed:
                case State.Cancelled:
                    this.Events.OnBlockStopped(this.ToBlockItemEventArgs());
                    break;
            }
        }
    }
}
