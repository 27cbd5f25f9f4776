/*
 * Tracks the download of one fragment of a block. On construction it either finishes at once,
 * because the content is already cached or there is no host, or it queues itself on the pipeline's
 * fragment download stage through the pending events list. The stage then writes content through
 * GetFragmentStream and reports progress with DownloadStarted and BytesDownloaded. It finishes
 * with Succeeded, Failed or Cancel, each of which leaves Downloading only under the shared lock,
 * so only the first of them takes effect and reports to the parent block job. Small fragments are
 * held in a byte array, and larger ones go through a temp file that is imported into the cache on
 * success.
 */
using System;
using System.IO;
using System.Net;

using log4net;

using Velvarel.Control.Client.Model;
using Velvarel.Core;
using Velvarel.Core.FS;
using Velvarel.Core.Seda;

using FileAccess = Velvarel.Core.FS.FileAccess;
using FileMode = Velvarel.Core.FS.FileMode;
using Path = Velvarel.Core.FS.Path;

namespace Velvarel.Control.Client.Pipeline.Download
{
    internal class FragmentDownloadJob : Event
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(FragmentDownloadJob));

        /// <summary>
        /// Taken by stream creation and by the three completion methods, so a completion and stream
        /// setup cannot interleave.
        /// </summary>
        private object guard = new object();
        /// <summary>
        /// Defaults to Downloading, the first enum value, so a new job starts in that state without
        /// an assignment.
        /// </summary>
        private State state;
        private IFileCache fileCache;
        private StageManager pipeline;
        /// <summary>
        /// In-memory content for fragments no larger than MaximumMemoryStreamSize, allocated by the
        /// one allowed write request.
        /// </summary>
        private byte[] fragmentData;
        /// <summary>
        /// Temp file name for larger fragments, set when a write stream is requested; Succeeded
        /// uses it to decide whether to import or delete a temp file.
        /// </summary>
        private string fragmentFileName;

        static FragmentDownloadJob()
        {
            // Convert.ToUInt32 throws on a non-numeric value, which would fail type
            // initialization.
            string evs = Environment.GetEnvironmentVariable("MaximumMemoryStreamSize");
            if (evs != null)
            {
                MaximumMemoryStreamSize = Convert.ToUInt32(evs);
                log.InfoFormat("Using a MaximumMemoryStreamSize of {0}", MaximumMemoryStreamSize);
            }
            else
            {
                // 4 << 12 is 16384 bytes.
                MaximumMemoryStreamSize = (4 << 12);
            }
        }

        public enum State
        {
            Downloading,
            Succeeded,
            Failed,
            Cancelled
        }

        public FragmentDownloadJob(BlockDownloadJob parentJob, ulong blockId, OverlayId legacyBlockId, Fragment fragmentRecord, uint fragmentSize, IFileCache fileCache, StageManager pipeline, System.Collections.Generic.IList<IDeferredEvent> pendingEvents)
        {
            ParentJob = parentJob;
            CancelToken = parentJob;

            FragmentNumber = fragmentRecord.Position;
            Hash = fragmentRecord.Hash;
            Host = fragmentRecord.NodeEndPoint;
            Size = (long)fragmentSize;

            this.fileCache = fileCache;
            this.pipeline = pipeline;

            // For fragment 7 this gives "007." followed by the string form of the hash bytes after
            // Util.WrapWithXor.
            CacheName = string.Format("{0}.{1}", FragmentNumber.ToString("D3"), Util.ByteArrayToString(Util.WrapWithXor(Hash.GetBytes(), 8u)));
            // For fragment 7 this is the parent's FullName followed by ":7".
            FullName = string.Format("{0}:{1}", ParentJob.FullName, FragmentNumber.ToString());

            LegacyId = new FragmentId
                {
                    BlockId = blockId,
                    LegacyBlockId = legacyBlockId,
                    FragmentNumber = FragmentNumber,
                    Hash = Hash
                };

            // Skip the download if content is already in local cache.
            if (fileCache.HasFile(CacheName))
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("download fragment [{0}]: already in cache.", FullName);
                }
                SetState(State.Succeeded, DownloadFragmentResult.SuccessfulInCache);
                return;
            }

            if (Host == null)
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("download fragment [{0}]: host null.", FullName);
                }
                SetState(State.Failed, DownloadFragmentResult.NoHost);
                return;
            }

            // Reached only when the content must be fetched; the job stays in Downloading until
            // the stage reports back.
            pendingEvents.Add(new SingleDeferredEvent<FragmentDownloadJob>(this.pipeline.FragmentDownloadStage, this));
        }

        public static uint MaximumMemoryStreamSize { get; private set; }
        public byte FragmentNumber { get; private set; }
        public FragmentId LegacyId { get; private set; }
        public HashId Hash { get; private set; }
        public IPEndPoint Host { get; private set; }
        public BlockDownloadJob ParentJob { get; private set; }
        public uint BytesTransferred { get; private set; }
        public string CacheName { get; private set; }
        public string FullName { get; private set; }
        public DownloadFragmentResult Result { get; private set; }
        public State CurrentState { get { return this.state; } }
        /// <summary>
        /// TempFolder and StoredPath call the cache's Ensure methods on every access.
        /// </summary>
        public string TempFolder { get { return fileCache.EnsureTempRoot(); } }
        public string StoredPath { get { return Path.Combine(fileCache.EnsureStorageRoot(), CacheName); } }
        internal bool StartedDownloading { get; private set; }

        public Stream GetFragmentStream(FileAccess access)
        {
            bool write;
            Stream stream;

            lock (guard)
            {
                // For large fragments a read opens the cached file by CacheName, so it works only
                // after Succeeded imported it; a write creates a new randomly named temp file.
                if (Size > MaximumMemoryStreamSize)
                {
                    if (access == FileAccess.Read)
                    {
                        stream = fileCache.GetStream(CacheName, FileMode.Open, access);
                    }
                    else
                    {
                        this.fragmentFileName = Path.GetRandomFileName();
                        stream = fileCache.GetTempStream(this.fragmentFileName, FileMode.CreateNew, access);
                    }
                }
                else
                {
                    // In-memory path: a write allocates a buffer of exactly Size bytes, a second
                    // write throws, a read before any write throws, and reads wrap the same array
                    // read-only.
                    write = access != FileAccess.Read;
                    if (write)
                    {
                        if (fragmentData != null)
                        {
                            throw new IOException("Request to write fragment content with existing content");
                        }

                        this.fragmentData = new byte[Size];
                    }
                    else if (fragmentData == null)
                    {
                        throw new FileNotFoundException("Request to read fragment content but none saved");
                    }

                    stream = new MemoryStream(this.fragmentData, write);
                }
            }

            return stream;
        }

        public void DownloadStarted()
        {
            StartedDownloading = true;
            ParentJob.Events.OnFragmentStarting(ToFragmentItemEventArgs());
        }

        public void BytesDownloaded(long byteCount)
        {
            // Repeated reports of an unchanged count raise no event; the count is stored as uint.
            if (byteCount != BytesTransferred)
            {
                BytesTransferred = (uint)byteCount;
                ParentJob.Events.OnFragmentTransferring(ToFragmentItemEventArgs());
            }
        }

        public IDeferredEvent Succeeded(out bool cancelOtherFragmentsInBlock)
        {
            cancelOtherFragmentsInBlock = false;

            bool stateChanged = false;
            lock (guard)
            {
                // Only the move out of Downloading imports the temp file into the cache under
                // CacheName; if the job had already ended, for example by cancellation, the
                // downloaded temp file is deleted instead.
                if (state == State.Downloading)
                {
                    if (this.fragmentFileName != null)
                    {
                        fileCache.ImportFileFromTemp(this.fragmentFileName, CacheName);
                    }

                    this.SetState(State.Succeeded, DownloadFragmentResult.SuccessfulDownload);
                    stateChanged = true;
                }
                else if (this.fragmentFileName != null)
                {
                    fileCache.DeleteTempFile(this.fragmentFileName);
                }
            }

            // The parent is notified after the lock is released, and its deferred event and the
            // cancel-others flag are passed back to the caller.
            if (stateChanged)
            {
                return ParentJob.FragmentSucceeded(FragmentNumber, out cancelOtherFragmentsInBlock);
            }

            return null;
        }

        public IDeferredEvent Failed(DownloadFragmentResult result, Exception failure)
        {
            bool stateChanged = false;
            lock (guard)
            {
                // An already ended job is left unchanged and null is returned.
                if (state == State.Downloading)
                {
                    SetState(State.Failed, result);
                    stateChanged = true;
                }
            }

            if (stateChanged)
            {
                return ParentJob.FragmentFailed(FragmentNumber, failure);
            }

            return null;
        }

        /// <summary>
        /// With skipParentNotification set, the job is cancelled without calling FragmentCancelled
        /// on the parent.
        /// </summary>
        public void Cancel(DownloadFragmentResult result, bool skipParentNotification = false)
        {
            bool stateChanged = false;

            lock (guard)
            {
                if (state == State.Downloading)
                {
                    SetState(State.Cancelled, result);
                    stateChanged = true;
                }
            }

            if (stateChanged && !skipParentNotification)
            {
                ParentJob.FragmentCancelled(FragmentNumber);
            }
        }

        public FragmentItemEventArgs ToFragmentItemEventArgs()
        {
            // The cancelled flag in the arguments follows the current state at the time of the
            // call.
            FragmentItemEventArgs args = ParentJob.CreateFragmentItemEventArgs(null, state == State.Cancelled);
            args.FragmentNumber = FragmentNumber;
            args.FragmentSize = Size;
            args.BytesTransferred = BytesTransferred;
            return args;
        }

        private void SetState(State nextState, DownloadFragmentResult result)
        {
            // Before the download started, CanceledNotNeeded and CanceledSession do not overwrite
            // Result; a queued job cancelled as not needed moves to Cancelled but keeps its
            // previous Result. Any other result, or any result after the start, is stored.
            if (StartedDownloading || (result != DownloadFragmentResult.CanceledNotNeeded && result != DownloadFragmentResult.CanceledSession))
            {
                this.Result = result;
            }

            if (this.state != nextState)
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("download fragment [{0}]: state: {1} --> {2}.", FullName, this.state.ToString(), nextState.ToString());
                }
                this.state = nextState;

                switch (this.state)
                {
                    case State.Succeeded:
                    case State.Failed:
                    case State.Cancelled:
                        // Only jobs that raised a starting event report stopping, so jobs finished
                        // in the constructor or cancelled before the start raise no stopped event.
                        if (StartedDownloading)
                        {
                            ParentJob.Events.OnFragmentStopped(ToFragmentItemEventArgs());
                        }
                        break;
                }
            }
        }
    }
}
