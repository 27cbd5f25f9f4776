/*
 * Pulls batches of files flagged for optimistic block recovery from the cloud control client and
 * repairs each file locally. All counts for the run go into one Statistics object.
 * RecoverNextBatch blocks on each fetch and runs RecoverFiles as an Async iterator. RecoverFiles
 * resolves each file's folder mapping and remote Folder through GetFolderUploadInfo, then yields
 * one recovery call per file. Files that are missing locally, or that fail with invalid data, are
 * dropped from the server's schedule by RemoveFileFromMaintenanceSchedule. Counter updates inside
 * RecoverFiles go through statsGuard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Velvarel.Control.Client;
using Velvarel.Control.Client.Model;
using Velvarel.Control.Client.Pipeline.Upload;
using Velvarel.Core;
using Velvarel.Core.Asynchronous;
using Velvarel.Core.Log;
using Velvarel.Storage.Node;
using System.Collections;
using Velvarel.Core.FS;
using Path = Velvarel.Core.FS.Path;
using File = Velvarel.Core.FS.File;

namespace Velvarel.Node.Sync
    {
    public class OptimisticRecoveryService
        {
        private static readonly log4net.ILog BackingLog = log4net.LogManager.GetLogger(typeof(OptimisticRecoveryService));
        /// <summary>
        /// Guards the increments of the Statistics counters made inside RecoverFiles.
        /// </summary>
        private object statsGuard = new object();
        private ICloudControlClient cloudControlClient;
        /// <summary>
        /// Configured mappings from remote folder ids to local paths, scanned linearly by
        /// GetFolderUploadInfo when its per-batch cache misses.
        /// </summary>
        private List<SyncFolderMapping> folderMappings;

        public OptimisticRecoveryService(ICloudControlClient cloudControlClient, List<SyncFolderMapping> folderMappings)
            {
            this.cloudControlClient = cloudControlClient;
            this.folderMappings = folderMappings;
            }

        /// <summary>
        /// When set, Log returns this logger instead of BackingLog; when null, BackingLog is used.
        /// </summary>
        internal static log4net.ILog MockLog { get; set; }
        private static log4net.ILog Log { get { return MockLog ?? BackingLog; } }

        /// <summary>
        /// Repeats fetch-and-recover passes until the server returns no files or a pass does not
        /// succeed on more files than it failed. For example, a pass with 3 succeeded and 3 failed
        /// ends the loop, while 4 and 3 runs another pass. Non-fatal errors are logged and the
        /// stats gathered so far are returned; fatal ones propagate.
        /// </summary>
        public Statistics RecoverNextBatch()
            {
            var stats = new Statistics();

            List<FileRecoveryResponse> filesToRecover = null;

            try
                {
                int prevSucceeded, prevFailed;
                int newSucceeded, newFailed;
                int blockCount;

                // Another pass is made while more files succeeded than failed in the previous one
                do
                    {
                    // Snapshots the cumulative counters so the loop condition can judge only this
                    // pass's outcome.
                    prevSucceeded = stats.FilesSucceeded;
                    prevFailed = stats.FilesFailed;

                    // No callback here, we want this to be blocking
                    filesToRecover = this.cloudControlClient.EndGetOptimisticRecoveryFiles(this.cloudControlClient.BeginGetOptimisticRecoveryFiles(null, null));

                    if (filesToRecover != null && filesToRecover.Count > 0)
                        {
                        // Sums the blocks over all files only for logging and the TotalBlocks
                        // counter.
                        blockCount = 0;
                        foreach (var filesToRecoverItem in filesToRecover)
                            blockCount += filesToRecoverItem.BlockRecoveryInfo.Length;

                        Log.InfoFormat("Recovering {0} files with {1} blocks", filesToRecover.Count, blockCount);
                        stats.TotalBlocks += blockCount;
                        stats.TotalFiles += filesToRecover.Count;

                        try
                            {
                            // Async.Execute drives the RecoverFiles iterator; the finally block
                            // logs cumulative totals even when the pass throws.
                            Async.Execute(ae => RecoverFiles(ae, filesToRecover, stats), null);
                            }
                        finally
                            {
                            Log.InfoFormat("Total file recovery stats: Files={0} ({1} succeeded, {2} failed), Blocks={3} ({4} succeeded, {5} failed, {6} already done, {7} cancelled)",
                                stats.TotalFiles,
                                stats.FilesSucceeded,
                                stats.FilesFailed,
                                stats.TotalBlocks,
                                stats.BlocksSucceeded,
                                stats.BlocksFailed,
                                stats.BlocksSkipped,
                                stats.BlocksCancelled);
                            }
                        }
                    else
                        {
                        // A null or empty response ends the loop at once, without the success
                        // comparison.
                        Log.InfoFormat("File recovery not needed");
                        break;
                        }
                    // Stats accumulate across passes, so only the deltas since the snapshot decide
                    // whether another pass runs.
                    newSucceeded = stats.FilesSucceeded - prevSucceeded;
                    newFailed = stats.FilesFailed - prevFailed;
                    } while (newSucceeded > newFailed);
                }
            catch (Exception ex)
                {
                if (ex.IsFatal())
                    throw;
                Log.ErrorWithException(ex, "Failed to perform ODM.");
                }
            return stats;
            }


        /// <summary>
        /// Each yield hands back a pending recovery and the iterator resumes through
        /// outer.Callback, so files are recovered one at a time in list order. Mapping and folder
        /// caches are local to one call, so files sharing a folder reuse one lookup. Files with no
        /// recovery blocks are skipped without touching any counter.
        /// </summary>
        private IEnumerator<IAsyncResult> RecoverFiles(Async outer, List<FileRecoveryResponse> filesToRecover, Statistics stats)
            {
            var folderMappings = new Dictionary<ulong, SyncFolderMapping>();
            var folders = new Dictionary<ulong, Folder>();
            // The recovery client's cache path is Velvarel\Recovery under the local application
            // data folder.
            var localRecoveryPath = Path.CombineMultiple(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Velvarel", "Recovery");
            var velvarelClient = new VelvarelClient(this.cloudControlClient, new VelvarelClientSettings { CachePath = localRecoveryPath });

            foreach (var fileToRecover in filesToRecover)
                {
                if (fileToRecover.BlockRecoveryInfo.Length > 0)
                    {
                    VelvarelClient.CheckPipelineState();

                    SyncFolderMapping folderMapping;
                    Folder folder;
                    GetFolderUploadInfo(fileToRecover.FolderId, folderMappings, folders, velvarelClient, out folderMapping, out folder);

                    // A missing mapping or an unfetched folder counts the file as failed and does
                    // not ask the server to unschedule it.
                    if (folderMapping == null || folder == null)
                        {
                        Log.DebugFormat("Folder info {0} not found for data maintenance. Skipping file {1}.", fileToRecover.FolderId, fileToRecover.RelativePath);
                        lock (this.statsGuard)
                            {
                            stats.FilesFailed += 1;
                            }
                        continue;
                        }

                    // Blocks are keyed and ordered by BlockNumber, and ToDictionary throws if two
                    // blocks share a number.
                    var blockRecoveryInfoList = new SortedDictionary<uint, FileRecoveryBlockInfo>(fileToRecover.BlockRecoveryInfo.ToDictionary(b => b.BlockNumber, b => b));
                    var fullPath = Path.Combine(folderMapping.LocalPath, fileToRecover.RelativePath.ToLocalPath());

                    // A file gone from disk counts as failed, and its removal from the server
                    // schedule is started through a separate Async.Execute with a null callback.
                    if (!File.Exists(fullPath))
                        {
                        lock (this.statsGuard)
                            {
                            stats.FilesFailed += 1;
                            }
                        Async.Execute(ae => RemoveFileFromMaintenanceSchedule(ae, folder.Id, fileToRecover.RelativePath, fullPath, "does not exist"), null);
                        continue;
                        }

                    Log.DebugFormat("Recovering {0} blocks in file {1}", blockRecoveryInfoList.Count, fullPath);
                    // Suspends until BeginRecoverFile completes; the result is dequeued from outer
                    // below.
                    yield return velvarelClient.BeginRecoverFile(fullPath, folder, fileToRecover.RelativePath, blockRecoveryInfoList, outer.Callback, null);

                    try
                        {
                        // Merges the per-file block counts, then counts the file as succeeded or
                        // failed according to RecoverySucceeded.
                        FileRecoveryStatistics recoveryStats = velvarelClient.EndRecoverFile(outer.DequeueAsyncResult());
                        lock (this.statsGuard)
                            {
                            stats.BlocksCancelled += recoveryStats.BlocksCancelled;
                            stats.BlocksFailed += recoveryStats.BlocksFailed;
                            stats.BlocksSkipped += recoveryStats.BlocksSkipped;
                            stats.BlocksSucceeded += recoveryStats.BlocksSucceeded;

                            if (recoveryStats.RecoverySucceeded)
                                stats.FilesSucceeded += 1;
                            else
                                stats.FilesFailed += 1;
                            }
                        }
                    catch (Exception e)
                        {
                        if (e.IsFatal())
                            throw;
                        // Only InvalidDataException unschedules the file; other non-fatal errors
                        // count it as failed and leave it on the server's schedule.
                        if (e is InvalidDataException)
                            Async.Execute(ae => RemoveFileFromMaintenanceSchedule(ae, folder.Id, fileToRecover.RelativePath, fullPath, "invalid data"), null);
                        lock (this.statsGuard)
                            {
                            stats.FilesFailed += 1;
                            }
                        }
                    }
                }
            }

        /// <summary>
        /// Passes 0, the folder id, the hash of the relative path and true to
        /// BeginInitiateOptimisticBlockRecovery, then logs the outcome. A non-fatal failure is
        /// logged at info level and swallowed.
        /// </summary>
        private IEnumerator<IAsyncResult> RemoveFileFromMaintenanceSchedule(Async outer, ulong folderId, string relativePath, string fullPath, string reason)
            {
            yield return this.cloudControlClient.BeginInitiateOptimisticBlockRecovery(0, folderId, FilePath.GetPathHash(relativePath), true, outer.Callback, null);

            try
                {
                this.cloudControlClient.EndInitiateOptimisticBlockRecovery(outer.DequeueAsyncResult());
                Log.InfoFormat("File removed from recovery: {0}. Reason={1}", fullPath, reason);
                }
            catch (Exception ee)
                {
                if (ee.IsFatal())
                    throw;
                Log.InfoWithException(ee, "Could not remove file from recovery: {0}", fullPath);
                }
            }

        /// <summary>
        /// Fills both outputs from the per-batch caches, falling back to a scan of the configured
        /// mappings and a GetFolder call. A mapping that is not found is not cached, so every file
        /// in that folder rescans the list. A failed GetFolder caches null, so later files in that
        /// folder skip the fetch and the caller counts them as failed.
        /// </summary>
        private void GetFolderUploadInfo(ulong folderId, Dictionary<ulong, SyncFolderMapping> folderMappings, Dictionary<ulong, Folder> folders, VelvarelClient velvarelClient, out SyncFolderMapping folderMapping, out Folder folder)
            {
            folderMapping = null;
            folder = null;
            if (!folderMappings.TryGetValue(folderId, out folderMapping))
                {
                folderMapping = this.folderMappings.FirstOrDefault(f => f.RemoteFolderId == folderId);
                if (folderMapping == null)
                    return;
                folderMappings.Add(folderId, folderMapping);
                }
            if (!folders.TryGetValue(folderId, out folder))
                {
                try
                    {
                    folder = velvarelClient.GetFolder(folderId);
                    }
                catch (Exception ex)
                    {
                    if (ex.IsFatal())
                        throw;
                    Log.WarnFormat("Could not retrieve encryption key during recovery for folder {0}", folderId);
                    }
                folders.Add(folderId, folder);
                }

            }

        /// <summary>
        /// Counters accumulated over every pass of RecoverNextBatch. TotalFiles and TotalBlocks
        /// grow when a batch is fetched, and the other counters grow as files finish.
        /// </summary>
        public class Statistics
            {
            public int TotalFiles { get; set; }
            public int TotalBlocks { get; set; }
            public int FilesSucceeded { get; set; }
            public int FilesFailed { get; set; }
            public int BlocksSucceeded { get; set; }
            public int BlocksSkipped { get; set; }
            public int BlocksFailed { get; set; }
            public int BlocksCancelled { get; set; }
            }
        }
    }
