using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Velvarel.Control.Client.Model;
using Velvarel.Core;
using Velvarel.Core.FS;
using Velvarel.Core.Seda;
using Velvarel.Core.Synchronization;
using log4net;

namespace Velvarel.Control.Client.Pipeline.Download
{
    /// <summary>
    /// Object model to describe a download job.
    /// </summary>
    internal class FileDownloadJob : Event, IBlockDownloadContext, ICancelableJob
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FileDownloadJob));

        private readonly IFileCache cacheRoot;
        private readonly IFileCache blockCache;
        private readonly FileFetchAndDownloadJob parentJob;
        private readonly List<byte[]> blockValidationHashes = new List<byte[]>();

        private readonly Dictionary<uint, BlockDownloadJob> pendingBlocks = new Dictionary<uint, BlockDownloadJob>();
        private readonly Dictionary<uint, BlockDownloadJob> succeededBlocks = new Dictionary<uint, BlockDownloadJob>();
        private readonly Dictionary<uint, BlockDownloadJob> failedBlocks = new Dictionary<uint, BlockDownloadJob>();
        private readonly Dictionary<uint, BlockDownloadJob> cancelledBlocks = new Dictionary<uint, BlockDownloadJob>();
        private readonly StageManager pipeline;
        private readonly object guard = new object();
        private State state;

        public FileDownloadJob(FileFetchAndDownloadJob parentJob, ItemMetadata item, IFileCache parentCache, StageManager pipeline, Func<bool> cancellationDetector, IList<IDeferredEvent> pendingEvents)
        {
            this.parentJob = parentJob;
            Version = item.ChangeVersion;
            Checksum = item.Checksum;
            Size = Math.Max(item.Size ?? 0, 0);
            ShortName = string.Format("{0}.{1}",
                Util.ByteArrayToString(Util.HashAndWrap(FilePath, 8u)),
                Util.ByteArrayToString(Util.HashAndWrap(Version.ToString(), 4u))
                );
            cacheRoot = parentCache;
            this.pipeline = pipeline;

            StoredPath = Path.Combine(cacheRoot.EnsureStorageRoot(), string.Concat(ShortName, ".file"));

            if (Size > 0)
            {
                blockCache = cacheRoot.CreateChild(string.Concat(ShortName, ".blocks"));
            }

            Log.InfoFormat("download file ID is {0} for file path '{1}' and version {2}.", ShortName, FilePath, Version);
            Events.OnFileStarting(ToFileItemEventArgs());

            if (Size == 0)
            {
                Log.DebugFormat("download file {0} size zero, creating empty file...", ShortName);
                FileSystemUtil.CreateEmptyFile(StoredPath);
                SetState(State.Succeeded);

                return;
            }

            // We used to scan the downloaded file to check its hash, but the "final" hash is now recalculated during reassembly.
            if (File.Exists(StoredPath))
            {
                Log.InfoFormat("File {0} was found fully re-assembled in the cache but was deleted to force block hashing", ShortName);
                FileSystemUtil.SafeDeleteFile(StoredPath, false);
            }

            // set up download jobs for missing blocks
            foreach (var blockInfo in item.Blocks)
            {
                if (cancellationDetector())
                {
                    throw new OperationCanceledException(string.Format("download file {0} cancelled during cache scan.", ShortName));
                }

                var blockJob = new BlockDownloadJob(this, TransferReason.Sync, blockInfo, blockCache, this.pipeline, pendingEvents);
                if (blockJob.CurrentState == BlockDownloadJob.State.Succeeded)
                {
                    succeededBlocks.Add(blockJob.BlockNumber, blockJob);
                    TransferredFragments += blockJob.Format.CountTotalFragments(blockJob.BlockSize);
                }
                else if (blockJob.CurrentState == BlockDownloadJob.State.Failed)
                {
                    failedBlocks.Add(blockJob.BlockNumber, blockJob);
                }
                else
                {
                    pendingBlocks.Add(blockJob.BlockNumber, blockJob);
                    TotalFragments += blockJob.Format.CountTotalFragments(blockJob.BlockSize);
                    TransferredFragmentReportInterval = Math.Max((uint)Math.Round(TotalFragments * 0.02), 8u);
                }
            }

            if (pendingBlocks.Count == 0)
            {
                if (failedBlocks.Count == 0)
                {
                    // everything is already downloaded to the block cache, all blocks succeeded.
                    if (Log.IsDebugEnabled)
                    {
                        Log.DebugFormat("download file [{0}]: all blocks already in cache, skipping to reassembly.", ShortName);
                    }
                    SetState(State.Reassembling);

                    pendingEvents.Add(new SingleDeferredEvent<FileDownloadJob>(this.pipeline.FileReassembleStage, this));

                    return;
                }

                Log.WarnFormat("download file [{0}]: no missing blocks can make progress.", ShortName);
                Failure = new BlocksUnavailableException(ShortName, failedBlocks.Keys.Count, cancelledBlocks.Keys.Count);
                SetState(State.Failed);
            }
        }

        /// <summary>
        /// An exception thrown when until blocks are unable to be downloaded during a file download.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors", Justification = "FileId is required for this exception")]
        [Serializable]
        public class BlocksUnavailableException : ApplicationException
        {
            /// <summary>
            /// Instantiates a new BlocksUnavailableException.
            /// </summary>
            /// <param name="fileId">The file Id.</param>
            /// <param name="failedBlocksCount">The number of failed blocks.</param>
            /// <param name="cancelledBlocksCount">The number of cancelled blocks.</param>
            public BlocksUnavailableException(string fileId, int failedBlocksCount, int cancelledBlocksCount)
                : base(string.Format("download file [{0}] blocks unavailable: {1} failed, {2} cancelled.", fileId, failedBlocksCount, cancelledBlocksCount))
            {
                FileId = fileId;
            }

            /// <summary>
            /// Gets the FileId associated with this exception.
            /// </summary>
            public string FileId { get; private set; }
        }

        /// <summary>
        /// Client to use to do the actual work.
        /// </summary>
        public ICloudControlClient CloudClient { get { return parentJob.Client; } }

        /// <summary>
        /// Events to broadcast about the operations.
        /// </summary>
        public IVelvarelClientEvents Events { get { return parentJob.Events; } }

        /// <summary>
        /// Id of the folder containing this file.
        /// </summary>
        public ulong FolderId { get { return parentJob.FolderId; } }

        /// <summary>
        /// Key to decrypt the file with.
        /// </summary>
        public byte[] CryptoKey { get { return parentJob.DecryptionKey; } }

        /// <summary>
        /// Relative path of the file.
        /// </summary>
        public string FilePath { get { return parentJob.FilePath; } }

        /// <summary>
        /// Version of the file being downloaded.
        /// </summary>
        public VersionElement Version { get; private set; }

        /// <summary>
        /// Total number of fragments in the file being downloaded.
        /// </summary>
        public uint TotalFragments { get; private set; }

        /// <summary>
        /// Number of fragments transferred so far.
        /// </summary>
        public uint TransferredFragments { get; private set; }

        /// <summary>
        /// Interval at which to report transferred fragments once known.
        /// </summary>
        public uint TransferredFragmentReportInterval { get; private set; }

        /// <summary>
        /// Checksum of the file.
        /// </summary>
        public byte[] Checksum { get; set; }

        /// <summary>
        /// (Shortened, legacy) name of the file in the cache.
        /// </summary>
        public string ShortName { get; private set; }

        /// <summary>
        /// Path of the cached file.
        /// </summary>
        public string StoredPath { get; private set; }

        /// <summary>
        /// Current state of the job.
        /// </summary>
        public State CurrentState { get { return state; } }

        /// <summary>
        /// Current location of the temporary folder.
        /// </summary>
        public string TempFolder { get { return cacheRoot.EnsureTempRoot(); } }

        /// <summary>
        /// Exception from the last (or fatal) failure encountered.
        /// </summary>
        public Exception Failure { get; private set; }

        /// <summary>
        /// Gets all successful blocks from this file.
        /// </summary>
        public List<BlockDownloadJob> DownloadedBlocks
        {
            get
            {
                lock (guard)
                {
                    if (succeededBlocks != null && succeededBlocks.Count > 0)
                    {
                        return new List<BlockDownloadJob>(succeededBlocks.Values);
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Gets the list of interior block hashes from all the peers introduced during the download.
        /// </summary>
        public List<byte[]> BlockValidationHashes { get { return blockValidationHashes; } }

        /// <summary>
        /// Add a hash of an interior block obtained from a peer.
        /// This is the only opportunity we have to determine that the hash read from the peer is the correct value.
        /// </summary>
        /// <param name="validationHash"></param>
        public void AddBlockValidationHash(byte[] validationHash)
        {
            blockValidationHashes.Add(validationHash);
        }

        /// <summary>
        /// Convert to a file item event args.
        /// <param name="failure">Failure event associated with this event, if any.</param>
        /// <param name="cancelled">True if the job has been cancelled already.</param>
        /// </summary>
        public T CreateItemEventArgs<T>(Exception failure = null, bool cancelled = false) where T : BaseItemEventArgs, new()
        {
            var args = new T
            {
                Uploading = false,
                FolderId = FolderId,
                RelativePath = FilePath,
                Failure = failure,
                Cancelled = cancelled,
                Recovery = false
            };

            return args;
        }

        /// <summary>
        /// Convert to a file item event args.
        /// </summary>
        public FileItemEventArgs ToFileItemEventArgs()
        {
            var args = CreateItemEventArgs<FileItemEventArgs>(Failure, state == State.Cancelled);
            args.FileSize = Size;
            args.BlockCount = (uint)(pendingBlocks.Count + succeededBlocks.Count + failedBlocks.Count);
            args.FragmentCount = TotalFragments;
            args.TransferredFragmentCount = TransferredFragments;

            return args;
        }

        /// <summary>
        /// Called by a download fragment job after successfully transferring an individual fragment.
        /// </summary>
        /// <param name="fragmentNumber"></param>
        public void FragmentIsTransferred(byte fragmentNumber)
        {
            var shouldNotify = false;
            lock (guard)
            {
                TransferredFragments++;

                // Note that the last fragment is notified via the file reassembly event (2/2 notifications)
                shouldNotify = TransferredFragments < TotalFragments && TransferredFragments % TransferredFragmentReportInterval == 0;
            }

            if (shouldNotify)
            {
                Events.OnFileTransferring(ToFileItemEventArgs());
            }
        }

        /// <summary>
        /// Called by an individual block download to report success.
        /// </summary>
        /// <param name="blockNumber">Number of the successfully reassembled file block.</param>
        /// <returns>Deferred event to initiate file reassembly, if the file block download is complete; otherwise null.</returns>
        public IDeferredEvent BlockDownloadReassembled(uint blockNumber)
        {
            IDeferredEvent evt = null;

            lock (guard)
            {
                if (state != State.Downloading)
                {
                    return null;
                }

                BlockDownloadJob blockJob;
                if (!pendingBlocks.TryGetValue(blockNumber, out blockJob))
                {
                    return null;
                }
                pendingBlocks.Remove(blockNumber);
                succeededBlocks.Add(blockNumber, blockJob);

                // check for completion of the file download
                if (pendingBlocks.Count == 0)
                {
                    if (failedBlocks.Count == 0 && cancelledBlocks.Count == 0)
                    {
                        SetState(State.Reassembling);
                        evt = new SingleDeferredEvent<FileDownloadJob>(pipeline.FileReassembleStage, this);
                    }
                    else
                    {
                        Log.Warn(FormatDownloadFailure());
                        Failure = new BlocksUnavailableException(ShortName, failedBlocks.Keys.Count, cancelledBlocks.Keys.Count);
                        SetState(State.Failed);
                        evt = parentJob.DownloadFailed(Failure);
                    }
                }
            }

            return evt;
        }

        /// <summary>
        /// Called by an individual block download to report failure.
        /// </summary>
        /// <param name="blockNumber"></param>
        /// <param name="exception"></param>
        /// <returns>Deferred event to complete the file download job, if the download of all file blocks has failed.</returns>
        public IDeferredEvent BlockDownloadFailed(uint blockNumber, Exception exception)
        {
            lock (guard)
            {
                if (state != State.Downloading)
                {
                    return null;
                }

                BlockDownloadJob blockJob;
                if (!pendingBlocks.TryGetValue(blockNumber, out blockJob))
                {
                    return null;
                }
                Log.ErrorFormat("Failed to download block {0} in file {1}. {2}", blockNumber, ShortName, exception.Message);
                pendingBlocks.Remove(blockNumber);
                failedBlocks.Add(blockNumber, blockJob);

                // check for completion of the file download
                if (pendingBlocks.Count == 0)
                {
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug(FormatDownloadFailure());
                    }

                    Failure = new BlocksUnavailableException(ShortName, failedBlocks.Keys.Count, cancelledBlocks.Keys.Count);
                    SetState(State.Failed);

                    return parentJob.DownloadFailed(Failure);
                }
            }
            return null;
        }

        /// <summary>
        /// Called by an individual block download to report cancellation.
        /// </summary>
        /// <param name="blockNumber"></param>
        public void BlockDownloadCancelled(uint blockNumber)
        {
            lock (guard)
            {
                if (state != State.Downloading)
                {
                    return;
                }

                BlockDownloadJob blockJob;
                if (!pendingBlocks.TryGetValue(blockNumber, out blockJob))
                {
                    return;
                }
                pendingBlocks.Remove(blockNumber);
                cancelledBlocks.Add(blockNumber, blockJob);

                // check for completion of the file download
                if (pendingBlocks.Count == 0)
                {
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug(FormatDownloadFailure());
                    }

                    SetState(State.Cancelled);
                    parentJob.DownloadCancelled();
                }
            }
        }

        /// <summary>
        /// Called by file reassembly to report success.
        /// </summary>
        /// <param name="tempFileName">Name of the assembled file.</param>
        /// <returns>Deferred event to complete the file download job.</returns>
        public IDeferredEvent ReassemblySucceeded(string tempFileName)
        {
            lock (guard)
            {
                if (CurrentState != State.Reassembling)
                {
                    // Not sure why this happens, but we're already cancelled or failed.
                    return null;
                }

                this.cacheRoot.ImportFileFromTemp(tempFileName, StoredPath);

                SetState(State.Succeeded);

                blockCache.Delete();
            }

            return parentJob.DownloadSucceeded();
        }

        /// <summary>
        /// Called by file reassembly to report failure.
        /// </summary>
        /// <param name="failure">Exception encountered while reassembling the file.</param>
        /// <returns>Deferred event to complete the file download job.</returns>
        public IDeferredEvent ReassemblyFailed(Exception failure)
        {
            lock (guard)
            {
                if (CurrentState != State.Reassembling)
                {
                    // Not sure why this happens, but we're already cancelled or failed.
                    return null;
                }

                Failure = failure;
                SetState(State.Failed);
            }

            return parentJob.DownloadFailed(failure);
        }

        /// <summary>
        /// Cancel the download, unless it is already complete.
        /// </summary>
        public void Cancel()
        {
            var pending = default(List<BlockDownloadJob>);
            lock (guard)
            {
                if (CurrentState != State.Reassembling && state != State.Downloading)
                {
                    return;
                }

                SetState(State.Cancelled);

                // Copy the pending block jobs from our dictionary only, since the event may change it during calls to BlockDownloadCancelled in the next loop
                if (pendingBlocks.Count > 0)
                {
                    pending = new List<BlockDownloadJob>(pendingBlocks.Values);
                    pendingBlocks.Clear();

                    foreach (var job in pending)
                    {
                        cancelledBlocks.Add(job.BlockNumber, job);
                    }
                }
            }

            // we may discourage issuing this event when there are no blocks to cancel, but probably better to preserve the original sequencing
            // rather than trying to figure out when it's safe to skip this confirmation notification.
            if (pending != null)
            {
                foreach (var job in pending)
                {
                    job.Cancel();
                }
            }

            parentJob.DownloadCancelled();
        }

        /// <summary>
        /// Set the state of this job and notify the event handler if state changes.
        /// <param name="nextState">New state of this job.</param>
        /// </summary>
        private void SetState(State nextState)
        {
            if (state == nextState)
            {
                return;
            }

            if (Log.IsDebugEnabled)
            {
                Log.DebugFormat("download file [{0}]: state: {1} --> {2}.", ShortName, state.ToString(), nextState.ToString());
            }
            state = nextState;

            switch (state)
            {
                case State.Succeeded:
                    break;
                case State.Failed:
                case State.Cancelled:
                    break;
                default:
                    return;
            }

            Events.OnFileStopped(ToFileItemEventArgs());
        }

        /// <summary>
        /// Generate a message for file download failure.
        /// </summary>
        /// <returns>Download failure message.</returns>
        private string FormatDownloadFailure()
        {
            return string.Format("download file [{0}]: failed, block counts: {1} successful, {2} failed, {3} cancelled.",
                ShortName, succeededBlocks.Count, failedBlocks.Count, cancelledBlocks.Count);
        }

        /// <summary>
        /// Download job states.
        /// </summary>
        public enum State
        {
            /// <summary>
            /// Downloading one or more blocks of the file from the peers.
            /// </summary>
            Downloading,

            /// <summary>
            /// Reassembling the file from its succeeded blocks.
            /// </summary>
            Reassembling,

            /// <summary>
            /// The download job has succeeded.
            /// </summary>
            Succeeded,

            /// <summary>
            /// The download job has failed.
            /// </summary>
            Failed,

            /// <summary>
            /// The download job has been cancelled.
            /// </summary>
            Cancelled,
        }
    }
}
