/*
 * Tracks one file download as a small state machine over Fetching, Downloading, Succeeded, Failed
 * and Cancelled, and signals the outcome through a shared completion token. Each transition method
 * takes guard, checks that the job is in the state it expects, and returns null or does nothing
 * otherwise. This makes late or repeated notifications harmless, and the token is completed at
 * most once, always outside the lock. FetchSucceeded builds the FileDownloadJob from the fetched
 * metadata and returns its pending events for dispatch. Cancel also forwards cancellation to that
 * download job if it exists.
 */
using System;
using System.Collections.Generic;
using Velvarel.Control.Client.Model;
using Velvarel.Core;
using Velvarel.Core.Asynchronous;
using Velvarel.Core.Logic;
using Velvarel.Core.Seda;
using log4net;

namespace Velvarel.Control.Client.Pipeline.Download
{
    /// <summary>
    /// Stores the context for a download. The job is divided into two phases: fetching and downloading.
    /// </summary>
    internal class FileFetchAndDownloadJob : Event, ICancelableJob
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(FileFetchAndDownloadJob));

        /// <summary>
        /// Succeeded, Failed and Cancelled are terminal, and no method moves the job out of them.
        /// </summary>
        public enum State { Fetching, Downloading, Succeeded, Failed, Cancelled };

        /// <summary>
        /// Never assigned in the constructor, so the job starts in Fetching, the enum's zero value.
        /// </summary>
        private State state;
        private IFileCache folderCache;
        /// <summary>
        /// Guards state and DownloadJob; the completion token is always signalled after this lock
        /// is released.
        /// </summary>
        private readonly Object guard = new object();
        private readonly StageManager stageManager;
        private readonly Func<bool> cancellationDetector;
        private readonly AsyncResult completionToken;

        public FileFetchAndDownloadJob(ICloudControlClient client, ulong folderId, byte[] decryptionKey, string filePath, IFileCache folderCache,
            StageManager stageManager, IVelvarelClientEvents events, Func<bool> cancellationDetector, AsyncResult completionToken)
        {
            Client = client;
            FolderId = folderId;
            DecryptionKey = decryptionKey;
            FilePath = filePath;
            // ShortName is derived from FilePath and identifies this job in log lines and in the
            // cancellation message.
            ShortName = Util.ByteArrayToString(FilePath.HashAndWrap(8));
            this.folderCache = folderCache;
            this.stageManager = stageManager;
            Events = events;
            this.cancellationDetector = cancellationDetector;

            this.completionToken = completionToken;
            // CancelToken is the same object as the completion token, so cancelling and completing
            // are observed through one result.
            this.CancelToken = this.completionToken;

            log.DebugFormat("download fetch ID is {0} for file path '{1}' in folder ID {2}", ShortName, FilePath, FolderId);
        }

        #region Public API

        public ICloudControlClient Client { get; private set; }
        public IVelvarelClientEvents Events { get; private set; }
        public UInt64 FolderId { get; private set; }
        public Byte[] DecryptionKey { get; private set; }
        public String FilePath { get; private set; }
        public string ShortName { get; private set; }
        public FileDownloadJob DownloadJob { get; private set; }

        #region Job State

        public State CurrentState { get { return state; } }
        public System.Exception Failure { get; private set; }
        #endregion

        #region Job Events

        public IDeferredEvent FetchSucceeded(ItemMetadata item)
        {
            IDeferredEvent next = null;
            bool complete = false;

            lock (guard)
            {
                // A fetch result that arrives after Cancel or a failure is dropped, and the null
                // tells FileDownloader there is nothing to dispatch.
                if (CurrentState != State.Fetching)
                {
                    log.DebugFormat("download fetch file [{0}] fetch succeeded, but in state {1}", ShortName, CurrentState);
                    return null;
                }

                // Whatever FileDownloadJob leaves in this list after construction is wrapped into
                // a single composite event for the caller to dispatch.
                var pendingEvents = new List<IDeferredEvent>();

                DownloadJob = new FileDownloadJob(this, item, folderCache, stageManager, cancellationDetector, pendingEvents);
                // The download job can already be finished right after construction, in which case
                // this job skips Downloading and goes straight to a terminal state.
                if (DownloadJob.CurrentState == FileDownloadJob.State.Succeeded)
                {
                    SetState(State.Succeeded);
                    complete = true;
                }
                else if (DownloadJob.CurrentState == FileDownloadJob.State.Failed)
                {
                    SetState(State.Failed);
                    complete = true;
                }
                else
                {
                    SetState(State.Downloading);
                    next = new CompositeDeferredEvent(pendingEvents);
                }
            }
            if (complete)
            {
                // This completion token is allowed to fail. Other downloads may rely on this block. If any other download fails due to this block, it'll be noted and marked likewise.
                this.completionToken.SetComplete(this.state == State.Succeeded ? null : this.DownloadJob.Failure);
                return null;
            }
            return next;
        }

        public IDeferredEvent FetchFailed(System.Exception failure)
        {
            lock (guard)
            {
                // Only a job still in Fetching can fail this way; afterwards the call is ignored.
                if (CurrentState != State.Fetching)
                {
                    return null;
                }
                Failure = failure;
                SetState(State.Failed);
            }
            this.completionToken.SetComplete(failure);

            return null;
        }

        public IDeferredEvent DownloadSucceeded()
        {
            lock (guard)
            {
                // After Cancel the state is Cancelled, so a download that finishes later does not
                // complete the token a second time.
                if (CurrentState != State.Downloading)
                {
                    return null;
                }
                SetState(State.Succeeded);
            }
            this.completionToken.SetComplete(null);

            return null;
        }

        public IDeferredEvent DownloadFailed(System.Exception failure)
        {
            lock (guard)
            {
                if (CurrentState != State.Downloading)
                {
                    return null;
                }
                Failure = failure;
                SetState(State.Failed);
            }
            this.completionToken.SetComplete(failure);

            return null;
        }

        /// <summary>
        /// Unlike Cancel, this reacts to a cancellation and does not forward anything to
        /// DownloadJob.
        /// </summary>
        public void DownloadCancelled()
        {
            lock (guard)
            {
                if (CurrentState != State.Downloading)
                {
                    return;
                }
                SetState(State.Cancelled);
            }
            Failure = new OperationCanceledException(String.Format("download file {0} cancelled.", ShortName));
            this.completionToken.SetComplete(Failure);
        }

        /// <summary>
        /// Works from Fetching or Downloading. During Fetching, DownloadJob is still null, so only
        /// the token is completed, and a later FetchSucceeded returns null.
        /// </summary>
        public void Cancel()
        {
            FileDownloadJob download = null;

            lock (guard)
            {
                if (CurrentState != State.Downloading && CurrentState != State.Fetching)
                {
                    return;
                }
                SetState(State.Cancelled);

                // The download job is captured under the lock but cancelled after release.
                download = DownloadJob;
            }

            if (download != null)
            {
                download.Cancel();
            }

            Failure = new OperationCanceledException(String.Format("download file {0} cancelled.", ShortName));
            this.completionToken.SetComplete(Failure);
        }

        #endregion

        #endregion

        /// <summary>
        /// Every caller holds guard; setting the same state twice is a no-op and logs nothing.
        /// </summary>
        private void SetState(State nextState)
        {
            if (state == nextState) return;
            if (log.IsDebugEnabled)
                log.DebugFormat("download fetch file {0} state: {1} --> {2}.", ShortName, state.ToString(), nextState.ToString());
            state = nextState;
        }
    }
}
