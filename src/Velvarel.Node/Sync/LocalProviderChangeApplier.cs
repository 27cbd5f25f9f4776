/*
 * Applies incoming sync changes to a local folder tree and records each applied change in a
 * SQLite-backed store. Jobs arrive in batches through HandleEventsAsync, which fetches source
 * metadata when it is missing, registers the item as in progress, and runs ProcessChangeAsync for
 * one item at a time. ProcessChangeAsync finds the committed local item, or detects it from disk,
 * and computes a ChangeOutcome. It then dispatches to an Apply method, going through DownloadFile
 * when content must be fetched into a temporary file first. CommitAppliedChange then either
 * commits the item and folder summary in a transaction under a new tick, or excludes the item from
 * the batch summary. The folder tick, folder summary and batch summary are shared and guarded by
 * lock(this); itemsInProgress has its own lock because the client's transfer-progress event reads
 * it.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using log4net;
using Velvarel.Control.Client;
using Velvarel.Core;
using Velvarel.Core.Asynchronous;
using Velvarel.Core.FS;
using Velvarel.Core.Log;
using Velvarel.Core.Seda;
using Velvarel.Core.Synchronization;
using Velvarel.Storage.Node;
using Directory = Velvarel.Core.FS.Directory;
using DirectoryInfo = Velvarel.Core.FS.DirectoryInfo;
using File = Velvarel.Core.FS.File;
using FileAccess = Velvarel.Core.FS.FileAccess;
using FileInfo = Velvarel.Core.FS.FileInfo;
using FileMode = Velvarel.Core.FS.FileMode;
using FileOptions = Velvarel.Core.FS.FileOptions;
using FileShare = Velvarel.Core.FS.FileShare;
using FileSystemInfo = Velvarel.Core.FS.FileSystemInfo;
using Path = Velvarel.Core.FS.Path;

namespace Velvarel.Node.Sync
{
    /// <summary>
    /// Stage handler that consumes ItemApplyJob batches. It owns the SQLite connection until
    /// Dispose, and every database use works on a clone of that connection.
    /// </summary>
    internal class LocalProviderChangeApplier : StageAsyncEventHandler<ItemApplyJob>, IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof (LocalProviderChangeApplier));
        /// <summary>
        /// Local root folder; every relative item path is turned into a local path and combined
        /// with it before any file system call.
        /// </summary>
        private readonly string rootFolder;
        /// <summary>
        /// Folder in which DownloadFile places temporary, randomly named content files before they
        /// are moved, replaced or renamed into the tree.
        /// </summary>
        private readonly string privateFolder;
        private readonly SyncFolder folder;
        private readonly string replicaName;
        private readonly VelvarelClient client;
        private readonly ConflictResolutionPolicy policy;
        /// <summary>
        /// Used only by DetectItem, which reads file and directory information through it instead
        /// of the live file system.
        /// </summary>
        private readonly VolumeSnapshotManager volumeSnapshotManager;
        /// <summary>
        /// Supplies metadata for jobs that arrive without a checksum, and supplies the downloaded
        /// content of incoming items.
        /// </summary>
        private readonly IFileLoader sourceLoader;
        /// <summary>
        /// Used only when a conflicting target lacks a checksum, to fetch its full metadata so the
        /// conflict can be decided on content.
        /// </summary>
        private readonly IFileLoader targetLoader;
        /// <summary>
        /// Its BatchSummary loses every item whose apply fails, so the batch's knowledge covers
        /// only the items that were actually committed.
        /// </summary>
        private readonly ChangeBatchOrdered batch;
        private readonly SyncEvents events;
        /// <summary>
        /// Filled by ApplyDeleteSubFolder when a non-recursive folder delete throws IOException
        /// while deletes may be delayed. The entries are handed back later through
        /// ApplyDelayedSubFolderDeletes.
        /// </summary>
        private readonly Dictionary<SyncFolderItem, SyncSummary> delayedSubfolderDeletes;
        /// <summary>
        /// Maps relative paths to the ItemChange being applied, so that client transfer events can
        /// be turned into progress events. Keys compare case-insensitively.
        /// </summary>
        private readonly Dictionary<string, ItemChange> itemsInProgress;
        private readonly ISyncCancel syncCancelToken;
        private readonly ISyncTerminationHelper syncTerminationHelper;
        /// <summary>
        /// Set once by Cancel. Every job that is reached after that point fails with
        /// OperationCanceledException, and CheckForTermination stops consulting the helper.
        /// </summary>
        private bool cancelled;
        /// <summary>
        /// Master connection that is only cloned and never used directly for commands. Dispose sets
        /// it to null, after which GetConnectionClone throws.
        /// </summary>
        private SQLiteConnection connection;
        /// <summary>
        /// Passed by ref to the termination helper, so a count it keeps lasts across all jobs this
        /// handler processes.
        /// </summary>
        private int cloudControlErrorCount;

        /// <summary>
        /// Static, so it is shared by every instance. When it is set and contains a source item's
        /// relative path, that job fails with OperationCanceledException before any file is
        /// touched.
        /// </summary>
        internal static HashSet<string> PoisonFilePaths { get; set; }

        /// <summary>
        /// Checked in DownloadFile only after content has been transferred. The exception is thrown
        /// inside the try, so the temporary file is still deleted in the finally block.
        /// </summary>
        internal static HashSet<string> PoisonFilePathAfterTransfer { get; set; }

        public LocalProviderChangeApplier(SQLiteConnection connection, string replicaName, SyncFolder folder, string rootFolder, string privateFolder, ConflictResolutionPolicy policy,
            VolumeSnapshotManager volumeSnapshotManager, IFileLoader sourceLoader, IFileLoader targetLoader, VelvarelClient client, ChangeBatchOrdered batch, SyncEvents events, ISyncCancel syncCancelToken, 
            ISyncTerminationHelper syncTerminationHelper, Dictionary<SyncFolderItem, SyncSummary> delayedSubFolderDeletes)
        {
            this.replicaName = replicaName;
            this.rootFolder = rootFolder;
            this.privateFolder = privateFolder;
            this.policy = policy;
            this.folder = folder;
            this.volumeSnapshotManager = volumeSnapshotManager;
            this.sourceLoader = sourceLoader;
            this.targetLoader = targetLoader;
            this.batch = batch;
            this.events = events;
            this.syncCancelToken = syncCancelToken;
            this.syncTerminationHelper = syncTerminationHelper;
            this.connection = connection;
            this.delayedSubfolderDeletes = delayedSubFolderDeletes;
            this.client = client;

            // The handler subscribes only when a client was given; Cancel removes the same
            // subscription.
            if (this.client != null)
            {
                this.client.FileTransferring += OnFileTransferring;
            }
            // Case-insensitive keys let a transfer event for "Docs/A.TXT" find the entry that was
            // registered as "docs/a.txt".
            this.itemsInProgress = new Dictionary<string, ItemChange>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Casts the base Stage on every access. Its Throttle value is passed to every loader call,
        /// and the cast throws InvalidCastException if the stage does not implement
        /// IRateLimitedStage.
        /// </summary>
        private IRateLimitedStage RateLimitedStage
        {
            get { return (IRateLimitedStage)Stage; }
        }

        /// <summary>
        /// Sets the flag before base.Cancel, so the job loop and the termination checks already see
        /// cancellation while the base class is shutting down.
        /// </summary>
        public override void Cancel()
        {
            cancelled = true;

            if (client != null)
            {
                client.FileTransferring -= OnFileTransferring;
            }
            base.Cancel();
        }

        /// <summary>
        /// Releases the master connection. Later calls to GetConnectionClone throw
        /// OperationCanceledException, which the job loop reports as item failures.
        /// </summary>
        public void Dispose()
        {
            if (connection != null)
            {
                connection.Dispose();
                connection = null;
            }
        }

        /// <summary>
        /// Retries each queued folder delete once with delayDeletes false, so a second IOException
        /// is reported as a ChangedOnTarget skip instead of being queued again. The caller's order
        /// is kept, which matters because Directory.Delete with false removes only empty folders.
        /// </summary>
        public void ApplyDelayedSubFolderDeletes(IOrderedEnumerable<KeyValuePair<SyncFolderItem, SyncSummary>> delayedDeletes)
        {
            foreach (var delayedDelete in delayedDeletes)
            {
                // Passing false stops this retry from adding the item back into
                // delayedSubfolderDeletes.
                var status = ApplyDeleteSubFolder(delayedDelete.Key, delayedDelete.Value, false);

                // rely on change detection for the failed cases
                if (status == SyncFolderItemApplyStatus.Committed)
                {
                    // This is going to be applied twice in this case. That is desirable, because we want to avoid
                    // making redundant API calls to the API, and each call to CommitAppliedChange applies the sync
                    // summary as well. We could split CommitAppliedChange so that we only apply the sync summary
                    // later in this call, but we want it to be applied to the instance of SyncFolder in this class.
                    CommitAppliedChange(delayedDelete.Key, status, delayedDelete.Value, true);
                }
            }
        }

        /// <summary>
        /// Pre-increments under lock(this), so if folder.Tick is 41, the call returns 42 and leaves
        /// 42 stored. Monitor locks are re-entrant, so CommitAppliedChange and DetectItem can call
        /// this while they already hold the same lock.
        /// </summary>
        internal ulong GetNextTick()
        {
            lock (this)
            {
                return ++folder.Tick;
            }
        }

        /// <summary>
        /// Every caller gets its own clone and must dispose it. Disposing a clone leaves the master
        /// connection open.
        /// </summary>
        internal SQLiteConnection GetConnectionClone()
        {
            if (connection == null)
            {
                throw new OperationCanceledException("get connection clone cancelled");
            }

            return (SQLiteConnection)connection.Clone();
        }

        /// <summary>
        /// Builds the local target path and checks that it is valid for a folder or a file,
        /// depending on the item. Any failure, including an exception while building the path, is
        /// reported as an InvalidItem skip and returns false, so an invalid name never causes a
        /// transfer.
        /// </summary>
        internal bool CanFileBeCreatedOrUpdated(SyncFolderItem item)
        {
            // Stays null if Path.Combine throws, so the skip message then shows an empty path.
            string targetPath = null;
            try
            {
                targetPath = Path.Combine(rootFolder, FilePath.ToLocalPath(item.RelativePath));
            }
            catch (Exception ex)
            {
                if (ExceptionUtil.IsFatal(ex))
                {
                    throw;
                }

                HandleExceptionFromPathValidation(events, item, targetPath, ex);
                return false;
            }

            Exception exception;
            if (item.IsSubFolder && !FilePath.ValidateLocalDirectory(targetPath, out exception))
            {
                HandleExceptionFromPathValidation(events, item, targetPath, exception);
                return false;
            }

            if (!item.IsSubFolder && !FilePath.ValidateLocalFile(targetPath, out exception))
            {
                HandleExceptionFromPathValidation(events, item, targetPath, exception);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Iterator-style async loop: each yield return null suspends until the callback given to a
        /// Begin call fires, and DequeueAsyncResult then gets that completed result. Jobs are
        /// processed one at a time, in order, and each failure is written to job.Failure instead of
        /// stopping the batch.
        /// </summary>
        protected override IEnumerator<IAsyncResult> HandleEventsAsync(Async outer, IEnumerable<ItemApplyJob> jobs)
        {
            foreach (var job in jobs)
            {
                // Jobs still queued after Cancel are marked as failed without any work being done
                // for them.
                if (cancelled)
                {
                    job.Failure = new OperationCanceledException();
                    continue;
                }

                // Lets the termination helper look at each job before work starts; it may cancel
                // the whole sync through the cancel token.
                CheckForTermination(job);

                // Metadata is fetched again when the job has no source item, or has one without a
                // checksum, because the outcome logic compares checksums.
                if (job.SourceItem == null || job.SourceItem.Checksum == null)
                {
                    // Pass along rateLimit flag if stage is not enabled.
                    try
                    {
                        sourceLoader.BeginGetItem(job.ItemMetadata, outer.Callback, null, RateLimitedStage.Throttle, true);
                    }
                    catch (Exception ex)
                    {
                        if (ExceptionUtil.IsFatal(ex))
                        {
                            throw;
                        }

                        // Failures here happen before any ItemChange exists, so
                        // HandleEarlyException builds a placeholder from the job's id and version.
                        HandleEarlyException(ex, job);
                        continue;
                    }

                    // Resumes when the loader's callback has completed the get.
                    yield return null;

                    try
                    {
                        job.SourceItem = sourceLoader.EndGetItem(outer.DequeueAsyncResult());
                    }
                    catch (Exception ex)
                    {
                        if (ExceptionUtil.IsFatal(ex))
                        {
                            throw;
                        }

                        HandleEarlyException(ex, job);
                        continue;
                    }
                }

                // Runs after metadata is known, because the check needs the source item's relative
                // path.
                if (PoisonFilePaths != null && PoisonFilePaths.Contains(job.SourceItem.RelativePath))
                {
                    log.InfoFormat("skipping '{0}' due to poison file path.", job.SourceItem);
                    job.Failure = new OperationCanceledException("simulated cancel during local ApplyChanges");
                    continue;
                }

                // The item is registered before ProcessChangeAsync starts, so transfer events
                // raised during its download can find it. Both the failed-start path and the
                // finally block below remove it again.
                lock (itemsInProgress)
                {
                    itemsInProgress.Add(job.SourceItem.RelativePath, job.SourceItem);
                }

                try
                {
                    // ProcessChangeAsync runs as a nested async iterator; this loop waits at the
                    // next yield until it completes.
                    Async.BeginExecute(delegate(Async ae) { return ProcessChangeAsync(ae, job.SourceItem, job.ItemMetadata.ItemSummary); },
                        outer, null);
                }
                catch (Exception ex)
                {
                    if (ExceptionUtil.IsFatal(ex))
                    {
                        throw;
                    }

                    HandleException(ex, job);
                    lock (itemsInProgress)
                    {
                        itemsInProgress.Remove(job.SourceItem.RelativePath);
                    }
                    continue;
                }

                yield return null;

                try
                {
                    // Rethrows any exception that ProcessChangeAsync raised, and HandleException
                    // turns it into a skip plus a batch exclusion.
                    Async.EndExecute(outer.DequeueAsyncResult());
                }
                catch (Exception ex)
                {
                    if (ExceptionUtil.IsFatal(ex))
                    {
                        throw;
                    }

                    HandleException(ex, job);
                }
                finally
                {
                    lock (itemsInProgress)
                    {
                        itemsInProgress.Remove(job.SourceItem.RelativePath);
                    }
                }
            }
        }

        /// <summary>
        /// Reports the item as InvalidItem, wrapping the underlying validation exception in an
        /// ArgumentException that names the path.
        /// </summary>
        private static void HandleExceptionFromPathValidation(SyncEvents events, SyncFolderItem item, string targetPath, Exception exception)
        {
            events.OnItemSkipped(new ItemSkippedEventArgs(item, SkipReason.InvalidItem,
                new ArgumentException(string.Format("Path '{0}' is invalid", targetPath), exception)));
        }

        /// <summary>
        /// Raised by the client, which may also transfer paths that this handler is not applying.
        /// Such paths are not in itemsInProgress and are ignored.
        /// </summary>
        private void OnFileTransferring(object sender, FileItemEventArgs args)
        {
            ItemChange itemInProgress;
            lock (itemsInProgress)
            {
                if (!itemsInProgress.TryGetValue(args.RelativePath, out itemInProgress))
                {
                    return;
                }
            }

            // Computed in double and then truncated, so 3 of 8 fragments gives 37.5, which becomes
            // 37.
            var percentTransferred = (int)(((double)args.TransferredFragmentCount / args.FragmentCount) * 100);

            // A zero percentage is dropped; DownloadFile already reports 0 when the transfer
            // starts.
            if (percentTransferred > 0)
            {
                events.OnItemTransferring(new ItemTransferringEventArgs(itemInProgress, percentTransferred));
            }
        }

        // this is for failures *before* ProcessChangeAsync was called,
        // so the ItemChange is not known yet
        private void HandleEarlyException(Exception ex, ItemApplyJob job)
        {
            // The placeholder ItemChange carries only the id and change version, because the
            // source item could not be loaded.
            job.Failure = ex;

            try
            {
                var sourceItem = new ItemChange
                {
                    Id = job.ItemMetadata.Id,
                    ChangeVersion = job.ItemMetadata.ChangeVersion
                };

                // ItemChangedException means the source changed after the job was queued, which is
                // reported separately from IO errors.
                if (job.Failure is ItemChangedException)
                {
                    events.OnItemSkipped(new ItemSkippedEventArgs(sourceItem, SkipReason.ChangedOnSource, job.Failure));
                }
                else
                {
                    events.OnItemSkipped(new ItemSkippedEventArgs(sourceItem, SkipReason.IOError, job.Failure));
                }
            }
            catch (Exception e)
            {
                if (ExceptionUtil.IsFatal(e))
                {
                    throw;
                }

                // A throwing event handler is only logged, so the batch exclusion and the
                // termination check below still run.
                ExceptionLogger.ErrorWithException(log, e, "HandleEarlyException caught unhandled exception for item");
            }

            // Taken under the same lock as CommitAppliedChange, so exclusion and commit never
            // interleave on the batch summary.
            lock (this)
            {
                batch.BatchSummary.Exclude(job.ItemMetadata.Id);
            }

            // Lets the termination helper see the failed job, which may decide to end the sync.
            CheckForTermination(job);
        }

        /// <summary>
        /// Same reporting as HandleEarlyException, but job.SourceItem is known here and is used
        /// both in the event and for the exclusion.
        /// </summary>
        private void HandleException(Exception ex, ItemApplyJob job)
        {
            job.Failure = ex;

            try
            {
                if (job.Failure is ItemChangedException)
                {
                    events.OnItemSkipped(new ItemSkippedEventArgs(job.SourceItem, SkipReason.ChangedOnSource, job.Failure));
                }
                else
                {
                    events.OnItemSkipped(new ItemSkippedEventArgs(job.SourceItem, SkipReason.IOError, job.Failure));
                }
            }
            catch (Exception e)
            {
                if (ExceptionUtil.IsFatal(e))
                {
                    throw;
                }

                ExceptionLogger.ErrorWithException(log, e, "HandleException caught unhandled exception for item '{0}'", job.SourceItem.RelativePath);
            }

            lock (this)
            {
                batch.BatchSummary.Exclude(job.SourceItem.Id);
            }

            CheckForTermination(job);
        }

        /// <summary>
        /// A reason other than Continue cancels the whole sync through the shared cancel token with
        /// that reason.
        /// </summary>
        private void CheckForTermination(ItemApplyJob job)
        {
            // once we are cancelled, don't alter the terminate value
            if (cancelled)
            {
                return;
            }
            
            var reasonSync = syncTerminationHelper.ShouldTerminate(job, log, ref cloudControlErrorCount);
            if (reasonSync != SyncTerminationReason.Continue)
            {
                syncCancelToken.Cancel(reasonSync, null);
            }
        }

        /// <summary>
        /// Makes sure every ancestor folder of the item exists on disk before a file or folder is
        /// placed under it. Each folder created here is also detected into the database, so it gets
        /// a committed item of its own.
        /// </summary>
        private void CreateParentFolders(SyncFolderItem item)
        {
            var relativePathToItemDirectory = FilePath.GetDirectory(item.RelativePath);
            if (string.IsNullOrEmpty(relativePathToItemDirectory))
            {
                // An empty directory part means the item sits directly under rootFolder, which is
                // assumed to exist.
                return; // at root and exists, nothing to do
            }

            var parentPaths = FilePath.GetSubFolders(relativePathToItemDirectory, true);
            foreach (string parentPath in parentPaths)
            {
                string localParentPath = Path.Combine(rootFolder, FilePath.ToLocalPath(parentPath));
                var info = new DirectoryInfo(localParentPath);
                if (!info.Exists)
                {
                    // The CreateDirectory call below could block for a long time on network issues with this
                    // particular sub folder, and there is no timeout handling around it.
                    Directory.CreateDirectory(localParentPath);
                    // Records the new folder now, with its own tick, instead of waiting for change
                    // detection to find it.
                    DetectItem(parentPath, null);
                }
                else if ((info.Attributes & System.IO.FileAttributes.Directory) != System.IO.FileAttributes.Directory)
                {
                    throw new IOException(String.Format("The directory '{0}' is a file", localParentPath));
                }
            }
        }

        /// <summary>
        /// Creates parent folders and then the folder itself. An IOException, such as a file
        /// already standing at that path, is reported as ChangedOnTarget.
        /// </summary>
        private SyncFolderItemApplyStatus ApplyCreateSubFolder(SyncFolderItem item)
        {
            var localPath = Path.Combine(rootFolder, FilePath.ToLocalPath(item.RelativePath));
            try
            {
                CreateParentFolders(item);
                Directory.CreateDirectory(localPath);
                return SyncFolderItemApplyStatus.Committed;
            }
            catch (IOException ex)
            {
                events.OnItemSkipped(new ItemSkippedEventArgs(item, SkipReason.ChangedOnTarget, ex));
            }
            catch (Exception ex)
            {
                if (ExceptionUtil.IsFatal(ex))
                {
                    throw;
                }

                events.OnItemSkipped(new ItemSkippedEventArgs(item, SkipReason.UnknownError, ex));
            }

            return SyncFolderItemApplyStatus.Error;
        }

        /// <summary>
        /// Deletes only an empty folder. A folder that is not empty or is in use throws
        /// IOException; with delayDeletes true the item is queued for ApplyDelayedSubFolderDeletes,
        /// and with false it is skipped.
        /// </summary>
        private SyncFolderItemApplyStatus ApplyDeleteSubFolder(SyncFolderItem item, SyncSummary itemSummary,
            bool delayDeletes = true)
        {
            var localPath = Path.Combine(rootFolder, FilePath.ToLocalPath(item.RelativePath));
            try
            {
                Directory.Delete(localPath, false);
                return SyncFolderItemApplyStatus.Committed;
            }
            catch (IOException ex)
            {
                if (delayDeletes)
                {
                    delayedSubfolderDeletes.Add(item, itemSummary);
                }
                else
                {
                    // otherwise this is likely a sharing violation or a Windows race condition: once a child is
                    // deleted the parent might report 'not empty' temporarily. Or another process may have opened
                    // the subdirectory. So we skip it and assume something else will show eventual recovery.
                    events.OnItemSkipped(new ItemSkippedEventArgs(item, SkipReason.ChangedOnTarget, ex));
                }
            }
            catch (Exception ex)
            {
                if (ExceptionUtil.IsFatal(ex))
                {
                    throw;
                }

                events.OnItemSkipped(new ItemSkippedEventArgs(item, SkipReason.UnknownError, ex));
            }

            // Also returned for a queued delete, so CommitAppliedChange excludes the item from
            // this batch until the delayed delete commits it.
            return SyncFolderItemApplyStatus.Error;
        }

        /// <summary>
        /// Moves a downloaded temporary file into place as a new file. If a file already stands at
        /// the destination, File.Move throws IOException, which is reported as ChangedOnTarget.
        /// </summary>
        private SyncFolderItemApplyStatus ApplyCreateFile(string newFile, string sourceFile, SyncFolderItem item)
        {
            try
            {
                CreateParentFolders(item);

                // The timestamp is set on the temporary file before the move, so the file appears
                // in the tree already carrying its final time.
                File.SetLastWriteTimeUtc(sourceFile, item.ModifiedTimeUtc.Value);
                // Reading the time back stores the value as the file system rounded it, so later
                // checks of LastWriteTimeUtc against ModifiedTimeUtc match exactly.
                item.ModifiedTimeUtc = File.GetLastWriteTimeUtc(sourceFile); // as precise as the file system keeps it
                File.Move(sourceFile, newFile);

                return SyncFolderItemApplyStatus.Committed;
            }
            catch (IOException ex)
            {
                events.OnItemSkipped(new ItemSkippedEventArgs(item, SkipReason.ChangedOnTarget, ex));
            }
            catch (UnauthorizedAccessException ex)
            {
                events.OnItemSkipped(new ItemSkippedEventArgs(item, SkipReason.IOError, ex));
            }
            catch (Exception ex)
            {
                if (ExceptionUtil.IsFatal(ex))
                {
                    throw;
                }

                events.OnItemSkipped(new ItemSkippedEventArgs(item, SkipReason.UnknownError, ex));
            }

            return SyncFolderItemApplyStatus.Error;
        }

        /// <summary>
        /// Replaces an existing file with downloaded content, but only if the file is unchanged
        /// since it was committed. The file is opened for write, sharing only read, which fails
        /// while another writer holds it. It is then compared against the committed modified time.
        /// </summary>
        private SyncFolderItemApplyStatus ApplyUpdateFile(string existingPath, string updatePath, SyncFolderItem sourceItem, SyncFolderItem existingItem)
        {
            try
            {
                using (var stream = File.Open(existingPath, FileMode.Open, FileAccess.Write, FileShare.Read))
                {
                    var info = new FileInfo(existingPath);
                    // A mismatch means the file was edited locally after detection; it is left
                    // untouched and reported as ChangedOnTarget.
                    if (info.LastWriteTimeUtc == existingItem.ModifiedTimeUtc)
                    {
                        // The handle is closed first because File.Replace cannot replace a file
                        // that is still open.
                        stream.Close();

                        // File.Replace() is equivalent to Python's os.rename(), which is based on MoveFileEx
                        // with MOVEFILE_REPLACE_EXISTING.
                        File.Replace(updatePath, existingPath, null);

                        // Stamps the source's time on the replaced file and stores the value that
                        // was actually written back into sourceItem.
                        File.SetLastWriteTimeUtc(existingPath, sourceItem.ModifiedTimeUtc.Value);
                        sourceItem.ModifiedTimeUtc = File.GetLastWriteTimeUtc(existingPath);

                        return SyncFolderItemApplyStatus.Committed;
                    }

                    events.OnItemSkipped(new ItemSkippedEventArgs(sourceItem, SkipReason.ChangedOnTarget));
                }
            }
            catch (FileNotFoundException ex)
            {
                events.OnItemSkipped(new ItemSkippedEventArgs(sourceItem, SkipReason.ChangedOnTarget, ex));
            }
            catch (IOException ex)
            {
                events.OnItemSkipped(new ItemSkippedEventArgs(sourceItem, SkipReason.IOError, ex));
            }
            catch (System.Security.SecurityException ex)
            {
                // This can occur if the user is not granted permissions to the existing file.
                events.OnItemSkipped(new ItemSkippedEventArgs(sourceItem, SkipReason.IOError, ex));
            }
            catch (UnauthorizedAccessException ex)
            {
                // This can occur if the user is not granted permissions to the existing file.
                events.OnItemSkipped(new ItemSkippedEventArgs(sourceItem, SkipReason.IOError, ex));
            }
            catch (Exception ex)
            {
                if (ExceptionUtil.IsFatal(ex))
                {
                    throw;
                }

                events.OnItemSkipped(new ItemSkippedEventArgs(sourceItem, SkipReason.UnknownError, ex));
            }

            return SyncFolderItemApplyStatus.Error;
        }

        // This is a slight detour from the Sync Framework. We're going to detect the loser item immediately after
        // updating the item. While it probably shouldn't be this way, the tradeoff is entirely worth it. Consider the
        // following situation. The local replica has renamed the existing path "foo.txt" from "foo2.txt". In flight,
        // the remote replica placed a new version of "foo.txt" on the storage cloud. Normally the engine would
        // delay applying the rename until the new create version is retrieved. So we apply the server version
        // under "foo.txt" and then rename the loser to its conflicting name. Here's the problem:
        // The rename operation will make a change in the next sync only if the rename succeeded against the target.
        // So by generating a new change, we ensure that the rename will fail again. Then this loser item will appear
        // in the next sync as a new create. Calling DetectLoserItem here allows us to account for that change in
        // advance of the next sync.
        private SyncFolderItemApplyStatus ApplyCreateRenamed(string loser, SyncFolderItem losingItem)
        {
            string conflictingRelativePath;
            string conflictingLocalPath;

            try
            {
                conflictingRelativePath = FilePath.GetConflictingLocalPath(losingItem.RelativePath, replicaName);
                conflictingLocalPath = Path.Combine(rootFolder, FilePath.ToLocalPath(conflictingRelativePath));
                // Setting the time before the move means the conflict copy appears with the
                // source's modified time.
                File.SetLastWriteTimeUtc(loser, losingItem.ModifiedTimeUtc.Value);
                File.Move(loser, conflictingLocalPath);
                // Records the conflict copy at once; if it is not yet visible in the volume
                // snapshot, this is only logged.
                DetectLoserItem(conflictingRelativePath, conflictingLocalPath);

                return SyncFolderItemApplyStatus.Committed;
            }
            catch (IOException ex)
            {
                events.OnItemSkipped(new ItemSkippedEventArgs(losingItem, SkipReason.IOError, ex));
            }
            catch (System.Security.SecurityException ex)
            {
                events.OnItemSkipped(new ItemSkippedEventArgs(losingItem, SkipReason.IOError, ex));
            }
            catch (UnauthorizedAccessException ex)
            {
                events.OnItemSkipped(new ItemSkippedEventArgs(losingItem, SkipReason.IOError, ex));
            }
            catch (Exception ex)
            {
                if (ExceptionUtil.IsFatal(ex))
                {
                    throw;
                }

                events.OnItemSkipped(new ItemSkippedEventArgs(losingItem, SkipReason.UnknownError, ex));
            }

            return SyncFolderItemApplyStatus.Error;
        }

        /// <summary>
        /// Keeps both versions: the existing local file (the loser) is renamed to its conflicting
        /// name, and the incoming item (the winner) takes the original path. The move goes ahead
        /// only if the loser's timestamp still matches its committed time.
        /// </summary>
        private SyncFolderItemApplyStatus ApplyRenameAndCreate(string loser, string winner, SyncFolderItem winningItem, SyncFolderItem losingItem)
        {
            try
            {
                using (var stream = File.Open(loser, FileMode.Open, FileAccess.Write, FileShare.Read))
                {
                    var info = new FileInfo(loser);
                    if (info.LastWriteTimeUtc == losingItem.ModifiedTimeUtc)
                    {
                        stream.Close();

                        var conflictingRelativePath = FilePath.GetConflictingLocalPath(losingItem.RelativePath, replicaName);
                        var conflictingLocalPath = Path.Combine(rootFolder, FilePath.ToLocalPath(conflictingRelativePath));

                        Exception exception;
                        // An invalid conflict name fails the whole apply before anything is moved.
                        if (!FilePath.ValidateLocalFile(conflictingLocalPath, out exception))
                        {
                            events.OnItemSkipped(new ItemSkippedEventArgs(winningItem, SkipReason.InvalidItem,
                                new ArgumentException(string.Format("Path '{0}' is invalid", conflictingLocalPath), exception)));
                            return SyncFolderItemApplyStatus.Error;
                        }

                        log.InfoFormat("Renaming '{0}' as '{1}'", losingItem.RelativePath, conflictingRelativePath);

                        // The loser must be moved away first; otherwise the winner's move or
                        // folder creation would collide with it.
                        File.Move(loser, conflictingLocalPath);

                        // A folder winner has no content, so the freed path only needs a new
                        // directory.
                        if (winningItem.IsSubFolder)
                        {
                            Directory.CreateDirectory(loser);
                        }
                        else
                        {
                            File.Move(winner, loser);
                            File.SetLastWriteTimeUtc(loser, winningItem.ModifiedTimeUtc.Value);
                            winningItem.ModifiedTimeUtc = File.GetLastWriteTimeUtc(loser);
                        }

                        // The renamed loser is detected at once so its new name is committed
                        // before the next sync.
                        DetectLoserItem(conflictingRelativePath, conflictingLocalPath);

                        return SyncFolderItemApplyStatus.Committed;
                    }

                    // The loser changed locally after it was committed, so nothing is renamed and
                    // the winner is skipped.
                    events.OnItemSkipped(new ItemSkippedEventArgs(winningItem, SkipReason.ChangedOnTarget));
                }
            }
            catch (FileNotFoundException ex)
            {
                events.OnItemSkipped(new ItemSkippedEventArgs(winningItem, SkipReason.ChangedOnTarget, ex));
            }
            catch (IOException ex)
            {
                events.OnItemSkipped(new ItemSkippedEventArgs(winningItem, SkipReason.IOError, ex));
            }
            catch (System.Security.SecurityException ex)
            {
                events.OnItemSkipped(new ItemSkippedEventArgs(winningItem, SkipReason.IOError, ex));
            }
            catch (UnauthorizedAccessException ex)
            {
                events.OnItemSkipped(new ItemSkippedEventArgs(winningItem, SkipReason.IOError, ex));
            }
            catch (Exception ex)
            {
                if (ExceptionUtil.IsFatal(ex))
                {
                    throw;
                }

                events.OnItemSkipped(new ItemSkippedEventArgs(winningItem, SkipReason.UnknownError, ex));
            }

            return SyncFolderItemApplyStatus.Error;
        }

        /// <summary>
        /// Handles a change to the modified time only: stamps the new time without transferring
        /// bytes and stores the value read back. No check is made against the committed time.
        /// </summary>
        private SyncFolderItemApplyStatus ApplyUpdateModifiedTimeAndDetect(string existingPath, SyncFolderItem sourceItem)
        {
            try
            {
                File.SetLastWriteTimeUtc(existingPath, sourceItem.ModifiedTimeUtc.Value);
                sourceItem.ModifiedTimeUtc = File.GetLastWriteTimeUtc(existingPath);
                return SyncFolderItemApplyStatus.Committed;
            }
            catch (FileNotFoundException ex)
            {
                events.OnItemSkipped(new ItemSkippedEventArgs(sourceItem, SkipReason.ChangedOnTarget, ex));
            }
            catch (UnauthorizedAccessException ex)
            {
                events.OnItemSkipped(new ItemSkippedEventArgs(sourceItem, SkipReason.IOError, ex));
            }
            catch (Exception ex)
            {
                if (ExceptionUtil.IsFatal(ex))
                {
                    throw;
                }

                events.OnItemSkipped(new ItemSkippedEventArgs(sourceItem, SkipReason.UnknownError, ex));
            }

            return SyncFolderItemApplyStatus.Error;
        }

        /// <summary>
        /// Replaces an item of the old kind with the new one at the same path. The existing item is
        /// removed only if it still exists as the kind recorded in the database; otherwise the
        /// apply fails as ChangedOnTarget. A folder is removed only when it is empty.
        /// </summary>
        private SyncFolderItemApplyStatus ApplyDeleteAndCreate(string existingItemPath, string newFile, SyncFolderItem existingItem, SyncFolderItem newItem)
        {
            try
            {
                if (existingItem.IsSubFolder && Directory.Exists(existingItemPath))
                {
                    Directory.Delete(existingItemPath, false);
                }
                else if (!existingItem.IsSubFolder && File.Exists(existingItemPath))
                {
                    File.Delete(existingItemPath);
                }
                else
                {
                    events.OnItemSkipped(new ItemSkippedEventArgs(newItem, SkipReason.ChangedOnTarget));
                    return SyncFolderItemApplyStatus.Error;
                }

                // A new folder is simply created; a new file is moved in from the downloaded
                // temporary file and stamped with the source time.
                if (newItem.IsSubFolder)
                {
                    Directory.CreateDirectory(existingItemPath);
                }
                else
                {
                    File.Move(newFile, existingItemPath);
                    File.SetLastWriteTimeUtc(existingItemPath, newItem.ModifiedTimeUtc.Value);
                    newItem.ModifiedTimeUtc = File.GetLastWriteTimeUtc(existingItemPath);
                }

                return SyncFolderItemApplyStatus.Committed;
            }
            catch (FileNotFoundException ex)
            {
                events.OnItemSkipped(new ItemSkippedEventArgs(newItem, SkipReason.ChangedOnTarget, ex));
            }
            catch (IOException ex)
            {
                events.OnItemSkipped(new ItemSkippedEventArgs(newItem, SkipReason.IOError, ex));
            }
            catch (System.Security.SecurityException ex)
            {
                events.OnItemSkipped(new ItemSkippedEventArgs(newItem, SkipReason.IOError, ex));
            }
            catch (UnauthorizedAccessException ex)
            {
                events.OnItemSkipped(new ItemSkippedEventArgs(newItem, SkipReason.IOError, ex));
            }
            catch (Exception ex)
            {
                if (ExceptionUtil.IsFatal(ex))
                {
                    throw;
                }

                events.OnItemSkipped(new ItemSkippedEventArgs(newItem, SkipReason.UnknownError, ex));
            }

            return SyncFolderItemApplyStatus.Error;
        }

        /// <summary>
        /// Deletes a local file only if its timestamp still equals the committed one, so a file
        /// changed since detection is kept. A file that is already gone counts as committed, since
        /// the wanted end state is reached.
        /// </summary>
        private SyncFolderItemApplyStatus ApplyDeleteFile(SyncFolderItem sourceItem, SyncFolderItem existingItem)
        {
            var existingPath = Path.Combine(rootFolder, FilePath.ToLocalPath(sourceItem.RelativePath));
            try
            {
                // FILE_FLAG_DELETE_ON_CLOSE allows us to open the file with write access while
                // sharing only delete access, which prevents anything else from opening it.
                using (
                    var stream = File.Open(existingPath, FileMode.Open, FileAccess.Write, FileShare.Delete,
                        4096,
                        FileOptions.None))
                {
                    // FileShare.Delete on the open handle is what lets File.Delete succeed while
                    // the handle is still open.
                    var info = new FileInfo(existingPath);
                    if (info.LastWriteTimeUtc == existingItem.ModifiedTimeUtc)
                    {
                        File.Delete(existingPath); // not on close: a file changed since it was detected stays
                        return SyncFolderItemApplyStatus.Committed;
                    }
                    events.OnItemSkipped(new ItemSkippedEventArgs(sourceItem, SkipReason.ChangedOnTarget));
                }
            }
            catch (FileNotFoundException)
            {
                // An absent file already matches the delete, so it is committed without any skip
                // event.
                return SyncFolderItemApplyStatus.Committed;
            }
            catch (IOException ex)
            {
                events.OnItemSkipped(new ItemSkippedEventArgs(sourceItem, SkipReason.IOError, ex));
            }
            catch (System.Security.SecurityException ex)
            {
                events.OnItemSkipped(new ItemSkippedEventArgs(sourceItem, SkipReason.IOError, ex));
            }
            catch (UnauthorizedAccessException ex)
            {
                events.OnItemSkipped(new ItemSkippedEventArgs(sourceItem, SkipReason.IOError, ex));
            }
            catch (Exception ex)
            {
                if (ExceptionUtil.IsFatal(ex))
                {
                    throw;
                }

                events.OnItemSkipped(new ItemSkippedEventArgs(sourceItem, SkipReason.UnknownError, ex));
            }

            return SyncFolderItemApplyStatus.Error;
        }

        /// <summary>
        /// Detects a renamed loser. A null result means the snapshot does not show the path yet,
        /// and the path is left for later change detection.
        /// </summary>
        private void DetectLoserItem(string renamedRelativePath, string renamedLocalFullPath)
        {
            var detected = DetectItem(renamedRelativePath, null);
            if (detected == null)
            {
                log.InfoFormat("Delaying detection of '{0}': not available on current volume snapshot", renamedLocalFullPath);
            }
        }

        /// <summary>
        /// Applies one change. It loads the committed item at the same path and decides the outcome
        /// against the folder's summary and the batch summary. It then performs the matching file
        /// system action and always ends in CommitAppliedChange, except for NoChange. Any exception
        /// escapes to HandleEventsAsync through EndExecute.
        /// </summary>
        private IEnumerator<IAsyncResult> ProcessChangeAsync(Async outer, ItemChange sourceItem, SyncSummary itemSummary)
        {
            events.OnItemApplying(new ItemApplyingEventArgs(sourceItem));

            var source = new SyncFolderItem(sourceItem);
            SyncFolderItem target = null;
            // A separate cloned connection is used for the lookup, so the master connection is
            // never used directly.
            using (var connection = GetConnectionClone())
            using (var command = LocalProvider.CreateGetCommittedFolderItemByPathCommand(connection))
            {
                target = LocalProvider.GetCommittedFolderItemByPath(command, source.RelativePath, folder.SyncSummary);
            }

            if (target == null)
            {
                // If the item was not found in the database, it's possible that the file system watcher
                // operation on the destination folder reported the information, but the database is still
                // flushing it to disk. In such an event, we actively check the file system for this file,
                // and scan it *directly* into our database if it is found. Doing it this was will ensure
                // the folder item is associated with both the current change version at the time of
                // detection, as well as including all of the pending changes that had yet to be flushed
                // to disk in our dabase. 
                var detectedTarget = DetectItem(source.RelativePath, null);
                if (detectedTarget != null)
                {
                    target = detectedTarget;
                }
            }

            // The folder's own summary is used as the local knowledge when the outcome is decided.
            SyncSummary sourceSummary = folder.SyncSummary;
            var status = SyncFolderItemApplyStatus.Committed;

            var localPath = Path.Combine(rootFolder, FilePath.ToLocalPath(source.RelativePath));

            var outcome = SyncChangeApplier.GetChangeOutcome(batch.BatchSummary, source, sourceSummary, target, policy);

            // Runs only when the target is a live file without a checksum and the outcome would be
            // Conflict under RemoteWins. The full target is then fetched and the outcome
            // recomputed under the configured policy, so content can decide whether the conflict
            // is real.
            if (target != null && !target.IsSubFolder && !target.IsTombstone && target.Checksum == null
                && SyncChangeApplier.GetChangeOutcome(batch.BatchSummary, source, sourceSummary, target, ConflictResolutionPolicy.RemoteWins) == ChangeOutcome.Conflict)
            {
                // In partial sync we won't be able to resolve conflict without content checksum of the target so, if we
                // haven't already the checksum, we need to query it from the loader. This should always be readily available.

                yield return targetLoader.BeginGetItem(new ItemVersion(target.Id, target.ChangeVersion), outer.Callback, null,
                    RateLimitedStage.Throttle, true);

                var targetItem = targetLoader.EndGetItem(outer.DequeueAsyncResult());

                target = new SyncFolderItem(targetItem);

                outcome = SyncChangeApplier.GetChangeOutcome(batch.BatchSummary, source, sourceSummary, target, policy);
            }

            var logLine = "Change outcome is '{0}' for folder = {1}, source = {2}, committed = {3}";
            log.DebugFormat(logLine, outcome, folder.Id, source, target);

            // Only VersionCollidedWithUpdate clears this; in that case the item summary is still
            // merged into the folder, but no folder item is written.
            var updateFolderItem = true; // will be set to false if the folder item is *not* to be committed
            switch (outcome)
            {
                case ChangeOutcome.NoChange:
                    events.OnItemSkipped(new ItemSkippedEventArgs(source, SkipReason.ChangeAlreadyApplied));
                    // Ends without calling CommitAppliedChange, so the item is neither committed
                    // nor excluded from the batch summary.
                    yield break;
                case ChangeOutcome.Created:
                case ChangeOutcome.Updated:
                    // Updated implies a committed target, so its CreationVersion can be copied
                    // onto the incoming item.
                    if (outcome == ChangeOutcome.Updated)
                    {
                        // loader doesn't decorate changes with native OS information, so
                        // we transfer from committed metadata to the change we got from SyncFramework
                        source.CreationVersion = target.CreationVersion;
                    }

                    if (source.IsSubFolder)
                    {
                        status = ApplyCreateSubFolder(source);
                    }
                    else if (target != null && source.Size == target.Size && Util.ArrayEquals(source.Checksum, target.Checksum))
                    {
                        // This should not happen if we do our job right in GetChangeOutcome above, but 
                        // we double-check here, and accept no change if content is really the same.
                        status = SyncFolderItemApplyStatus.Committed;
                    }
                    else if (CanFileBeCreatedOrUpdated(source))
                    {
                        // approach:
                        // 1. download fragments and transform them
                        // 2. apply change using well-known name first, then rename or update modified time (if appropriate)
                        // 3. in case of a rename, detect the renamed loser instance of the file

                        yield return Async<SyncFolderItemApplyStatus>.BeginExecute(
                            delegate(Async<SyncFolderItemApplyStatus> ae)
                            {
                                return DownloadFile(ae, source, target, localPath, outcome);
                            }, outer);

                        status = Async<SyncFolderItemApplyStatus>.EndExecute(outer.DequeueAsyncResult());
                    }
                    else
                    {
                        status = SyncFolderItemApplyStatus.Error;
                    }

                    break;
                // Deleted implies a committed target, which is dereferenced here.
                case ChangeOutcome.Deleted: // same action under both delete-delete and update-delete (old revision)
                    source.CreationVersion = target.CreationVersion;
                    if (source.IsSubFolder)
                    {
                        status = ApplyDeleteSubFolder(source, itemSummary);
                    }
                    else
                    {
                        status = ApplyDeleteFile(source, target);
                    }

                    break;
                // Nothing is done on disk, but the source metadata is still committed with a new
                // tick.
                case ChangeOutcome.NameAndVersionAlreadyApplied:
                    status = SyncFolderItemApplyStatus.Committed;
                    break;
                case ChangeOutcome.NameCollidedWithDelete:
                    if (source.IsSubFolder)
                    {
                        status = ApplyDeleteAndCreate(localPath, null, target, source);
                    }
                    else
                    {
                        if (CanFileBeCreatedOrUpdated(source))
                        {
                            // see note in Created/Updated case above
                            yield return Async<SyncFolderItemApplyStatus>.BeginExecute(
                                delegate(Async<SyncFolderItemApplyStatus> ae)
                                {
                                    return DownloadFile(ae, source, target, localPath, outcome);
                                }, outer);

                            status = Async<SyncFolderItemApplyStatus>.EndExecute(outer.DequeueAsyncResult());
                        }
                        else
                        {
                            status = SyncFolderItemApplyStatus.Error;
                        }
                    }
                    break;
                // The target's kind decides the delete, since it is the target that still exists
                // locally.
                case ChangeOutcome.DeleteAlreadyApplied:
                    if (target.IsSubFolder)
                    {
                        status = ApplyDeleteSubFolder(source, itemSummary);
                    }
                    else
                    {
                        status = ApplyDeleteFile(source, target);
                    }

                    break;
                // For a folder, the existing item is renamed aside and a directory is created in
                // its place, with no download.
                case ChangeOutcome.NameCollidedWithUpdate:
                    if (source.IsSubFolder)
                    {
                        status = ApplyRenameAndCreate(localPath, null, source, target);
                    }
                    else
                    {
                        if (CanFileBeCreatedOrUpdated(source))
                        {
                            yield return Async<SyncFolderItemApplyStatus>.BeginExecute(
                                delegate(Async<SyncFolderItemApplyStatus> ae)
                                {
                                    return DownloadFile(ae, source, target, localPath, outcome);
                                }, outer);

                            status = Async<SyncFolderItemApplyStatus>.EndExecute(outer.DequeueAsyncResult());
                        }
                        else
                        {
                            status = SyncFolderItemApplyStatus.Error;
                        }
                    }
                    break;
                // The incoming version is stored only under a conflicting name, so no target or
                // local path is passed to DownloadFile.
                case ChangeOutcome.VersionCollidedWithUpdate:
                    updateFolderItem = false;
                    if (CanFileBeCreatedOrUpdated(source))
                    {
                        // the incoming item is stored under its conflicting name and the folder item itself is not committed
                        yield return Async<SyncFolderItemApplyStatus>.BeginExecute(
                            delegate(Async<SyncFolderItemApplyStatus> ae)
                            {
                                return DownloadFile(ae, source, null, null, outcome);
                            }, outer);

                        status = Async<SyncFolderItemApplyStatus>.EndExecute(outer.DequeueAsyncResult());
                    }
                    else
                    {
                        status = SyncFolderItemApplyStatus.Error;
                    }

                    break;
                // Folders and tombstones have no timestamp to change, so they are committed
                // directly.
                case ChangeOutcome.NoContentChange:
                    // change to modified time only, so for files just update the modified time without transferring bytes
                    if (!source.IsSubFolder && !source.IsTombstone)
                    {
                        status = ApplyUpdateModifiedTimeAndDetect(localPath, source);
                    }
                    else
                    {
                        status = SyncFolderItemApplyStatus.Committed;
                    }

                    break;
                // A conflict is reported but not applied; its Conflict status makes
                // CommitAppliedChange exclude the item from the batch summary.
                case ChangeOutcome.Conflict:
                    status = SyncFolderItemApplyStatus.Conflict;
                    events.OnItemConflicting(new ItemConflictingEventArgs(source));
                    break;
            }

            logLine = "Applied change with outcome '{0}' for folder = {1}, source = {2}, committed = {3}";
            log.DebugFormat(logLine, outcome, folder.Id, source, target);
            // The single commit point for every outcome that reaches here; any status other than
            // Committed leads to batch exclusion.
            CommitAppliedChange(source, status, itemSummary, updateFolderItem);
        }

        /// <summary>
        /// Downloads the source content to a random file name under privateFolder and applies it
        /// according to the outcome. The temporary file is deleted in every case; after a
        /// successful move or replace it is no longer there, so the delete matters only when the
        /// apply fails.
        /// </summary>
        private IEnumerator<IAsyncResult> DownloadFile(Async<SyncFolderItemApplyStatus> outer, SyncFolderItem source,
            SyncFolderItem target, string localPath, ChangeOutcome outcome)
        {
            Stream unusedStream = null;
            // Stays Unknown for any outcome that the switch below does not handle.
            SyncFolderItemApplyStatus status = SyncFolderItemApplyStatus.Unknown;
            var sourceFile = Path.Combine(privateFolder, Path.GetRandomFileName());
            try
            {
                // Zero-size items skip the transfer; an empty file is created so the same apply
                // paths can move it into place.
                if (source.Size > 0)
                {
                    events.OnItemTransferring(new ItemTransferringEventArgs(source, 0));
                    yield return sourceLoader.BeginGetItemContents(source, sourceFile, outer.Callback, null,
                        RateLimitedStage.Throttle);

                    // The out stream is not used; the content is already written to sourceFile.
                    sourceLoader.EndGetItemContents(outer.DequeueAsyncResult(), out unusedStream);

                    events.OnItemTransferring(new ItemTransferringEventArgs(source, 100));

                    if (PoisonFilePathAfterTransfer != null && PoisonFilePathAfterTransfer.Contains(source.RelativePath))
                    {
                        throw new OperationCanceledException("simulated cancel during local DownloadFile");
                    }
                }
                else
                {
                    FileSystemUtil.CreateEmptyFile(sourceFile);
                }

                switch (outcome)
                {
                    case ChangeOutcome.Created:
                        status = ApplyCreateFile(localPath, sourceFile, source);
                        break;
                    case ChangeOutcome.Updated:
                        status = ApplyUpdateFile(localPath, sourceFile, source, target);
                        break;
                    case ChangeOutcome.NameCollidedWithUpdate:
                        status = ApplyRenameAndCreate(localPath, sourceFile, source, target);
                        break;
                    case ChangeOutcome.VersionCollidedWithUpdate:
                        status = ApplyCreateRenamed(sourceFile, source);
                        break;
                    case ChangeOutcome.NameCollidedWithDelete:
                        status = ApplyDeleteAndCreate(localPath, sourceFile, target, source);
                        break;
                }

                // Read by ProcessChangeAsync through EndExecute.
                outer.Return = status;
            }
            finally
            {
                FileSystemUtil.SafeDeleteFile(sourceFile, false);
            }
        }

        /// <summary>
        /// Records an applied change under lock(this). On Committed it opens a transaction that can
        /// give the item a new tick and write it, sets the folder's tick and local tick, and merges
        /// the item summary. It then writes the folder row and commits. Any other status only
        /// excludes the item from the batch summary.
        /// </summary>
        private void CommitAppliedChange(SyncFolderItem source, SyncFolderItemApplyStatus status, SyncSummary itemSummary, bool commitFolderItem = true)
        {
            lock (this)
            {
                if (status == SyncFolderItemApplyStatus.Committed)
                {
                    using (var targetConnection = GetConnectionClone())
                    using (var syncTransaction = targetConnection.BeginTransaction())
                    {
                        if (commitFolderItem)
                        {
                            // GetNextTick raises folder.Tick itself, so with a tick of 41 the item
                            // gets 42 and the folder stays at 42.
                            var newTick = GetNextTick();
                            source.Tick = newTick;
                            using (var commitCommand = LocalProvider.CreateCommitFolderItemCommand(targetConnection))
                            {
                                LocalProvider.CommitFolderItem(commitCommand, source);
                            }
                            folder.Tick = newTick;
                            folder.SyncSummary.SetLocalTick(newTick);
                        }

                        // A null item summary leaves the folder summary unchanged apart from the
                        // local tick.
                        if (itemSummary != null)
                        {
                            folder.SyncSummary.Union(itemSummary);
                        }

                        LocalProvider.UpdateFolder(targetConnection, folder);
                        // Raised inside the transaction, before Commit.
                        events.OnItemApplied(new ItemAppliedEventArgs(source));

                        syncTransaction.Commit();
                    }
                }
                else
                {
                    batch.BatchSummary.Exclude(source.Id);
                }
            }
        }

        /// <summary>
        /// Turns what is on disk at relativePath into a committed folder item. The volume snapshot
        /// is asked for a file first and then for a directory, and null is returned if neither
        /// exists. A new tick is used and the item is written in its own transaction; any exception
        /// is logged with the path and rethrown.
        /// </summary>
        private SyncFolderItem DetectItem(string relativePath, SyncFolderItem existingItem)
        {
            try
            {
                var localPath = Path.Combine(rootFolder, relativePath);
                FileSystemInfo entry = volumeSnapshotManager.GetFileInfo(localPath);
                // A path that is not a file may still be a directory, so the second lookup covers
                // folders.
                if (!entry.Exists)
                {
                    entry = volumeSnapshotManager.GetDirectoryInfo(localPath);
                    if (!entry.Exists)
                    {
                        return null;
                    }
                }

                lock (this)
                {
                    // The tick is drawn before ProcessEntry, so it is used up even when
                    // ProcessEntry returns null: with a tick of 10, the folder moves to 11 either
                    // way.
                    ulong tick = GetNextTick();
                    var item = LocalProviderChangeDetector.ProcessEntry(rootFolder, folder, relativePath, entry,
                        existingItem, tick);
                    if (item != null)
                    {
                        using (var connection = GetConnectionClone())
                        using (var syncTransaction = connection.BeginTransaction())
                        {
                            using (var command = LocalProvider.CreateCommitFolderItemCommand(connection))
                            {
                                LocalProvider.CommitFolderItem(command, item);
                            }
                            // Folder tick and local tick are set to the same value that was given
                            // to the item, so the folder row written next matches the item.
                            folder.Tick = tick;
                            folder.SyncSummary.SetLocalTick(tick);
                            LocalProvider.UpdateFolder(connection, folder);
                            syncTransaction.Commit();
                        }
                        return item;
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Caught exception trying to refresh item '{0}' :{1}", relativePath,
                    Environment.NewLine + ex.ToString());
                throw;
            }
        }
    }
}
