using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using log4net;
using Velvarel.Core;
using Velvarel.Core.FS;
using Velvarel.Core.Synchronization;
using Velvarel.Node.Tracking;
using Velvarel.Storage.Node;
using DirectoryInfo = Velvarel.Core.FS.DirectoryInfo;
using FileInfo = Velvarel.Core.FS.FileInfo;
using FileSystemInfo = Velvarel.Core.FS.FileSystemInfo;
using Path = Velvarel.Core.FS.Path;

namespace Velvarel.Node.Sync
{
    /// <summary>
    /// Class that detects changes that occurred to a disk provider root folder.
    /// </summary>
    internal class LocalProviderChangeDetector : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(LocalProviderChangeDetector));
        private readonly ExclusionSet exclusions;
        private readonly string rootFolder;
        private readonly SQLiteConnection connection;
        private readonly SQLiteTransaction tx;
        private readonly SQLiteCommand getFolderItemCommand;
        private readonly SQLiteCommand commitFolderItemCommand;
        private readonly SyncFolder folder;
        private readonly VolumeSnapshotManager volumeSnapshotManager;
        private bool cancelled;
        private ulong tick;

        /// <summary>
        /// Initializes a new instance of the <see cref="LocalProviderChangeDetector" /> class.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="rootFolder">The folder to scan.</param>
        /// <param name="exclusions">The predefined exclusions.</param>
        /// <param name="volumeSnapshotManager">The VolumeSnapshotManager to use with local operations</param>
        public LocalProviderChangeDetector(SQLiteConnection connection, string rootFolder, ExclusionSet exclusions, VolumeSnapshotManager volumeSnapshotManager)
        {
            this.exclusions = exclusions;
            this.connection = connection;
            this.rootFolder = rootFolder;
            // All reads and commits of the scan run inside this transaction; Dispose decides
            // whether it is committed.
            tx = this.connection.BeginTransaction();
            getFolderItemCommand = LocalProvider.CreateGetCommittedFolderItemByPathCommand(this.connection);
            commitFolderItemCommand = LocalProvider.CreateCommitFolderItemCommand(this.connection);
            folder = LocalProvider.GetFolder(this.connection);
            this.volumeSnapshotManager = volumeSnapshotManager ?? new VolumeSnapshotManager();
            // Each committed item takes the current tick, and then the tick advances, so tick is
            // always one past the last tick used. With a stored folder tick of 10 and three
            // changes, the items get 11, 12 and 13, and tick ends at 14.
            tick = folder.Tick + 1;
        }

        /// <summary>
        /// Cancels this operation.
        /// </summary>
        public void Cancel()
        {
            cancelled = true;
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // The new tick and every item commit go out in one transaction, and it is written only
            // when the scan was not cancelled. A cancelled scan leaves the transaction
            // uncommitted, so disposing it discards every item of the run. With no changes, tick -
            // 1 equals the stored tick.
            if (folder != null && tx != null && !cancelled)
            {
                folder.Tick = tick - 1;
                folder.SyncSummary.SetLocalTick(tick - 1);
                LocalProvider.UpdateFolder(connection, folder);
                tx.Commit();
            }

            if (getFolderItemCommand != null)
            {
                getFolderItemCommand.Dispose();
            }

            if (commitFolderItemCommand != null)
            {
                commitFolderItemCommand.Dispose();
            }

            if (tx != null)
            {
                tx.Dispose();
            }

            // The detector owns the connection handed to it and closes it here.
            if (connection != null)
            {
                connection.Dispose();
            }
        }

        /// <summary>
        /// Detects the local changes.
        /// </summary>
        public void DetectChanges()
        {
            var rootDirectoryInfo = volumeSnapshotManager.GetDirectoryInfo(rootFolder);
            log.DebugFormat("Starting detection of '{0}' {1}.", rootFolder, folder.Id);

            // Deletions are found before the tree is walked. An item whose path failed the
            // existence check for its kind is already a tombstone when the walk meets that path
            // again, so it is recorded as a new item with a fresh creation version.
            DetectDeletedItems();
            DetectSubFolderChanges(string.Empty, rootDirectoryInfo);
        }

        /// <summary>
        /// Returns the item to commit, or null when nothing changed. A directory yields an item
        /// only when it is new or revived from a tombstone; changes inside it show up as their own
        /// entries. Directories and tombstones carry size -1.
        /// </summary>
        internal static SyncFolderItem ProcessEntry(string rootFolder, SyncFolder folder, string relativePath,
            FileSystemInfo entry, SyncFolderItem existingItem, ulong tick)
        {
            var isDirectory = (entry.Attributes & FileAttributes.Directory) == FileAttributes.Directory;
            var convertedRelativePath = FilePath.FromLocalPath(relativePath);

            var item = new SyncFolderItem(FilePath.GetDepth(convertedRelativePath), folder.Id, tick, convertedRelativePath);
            if (isDirectory)
            {
                if (existingItem == null || existingItem.IsTombstone)
                {
                    item.IsSubFolder = true;
                    item.ChangeVersion = new VersionElement(0, tick);
                    item.CreationVersion = new VersionElement(0, tick);
                    item.Tick = tick;
                    item.Size = -1;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                // Entries without the directory attribute are read as files here.
                var fileInfo = entry as FileInfo;

                // A file counts as unchanged when its length and last write time both match the
                // committed item. When the length matches and the committed size is zero, the file
                // is skipped even if its write time moved, so touching an empty file records
                // nothing.
                if (existingItem != null && !existingItem.IsTombstone && fileInfo.Length == existingItem.Size)
                {
                    var newModTimeUtc = fileInfo.LastWriteTimeUtc;
                    if (existingItem.ModifiedTimeUtc != null && newModTimeUtc == existingItem.ModifiedTimeUtc)
                    {
                        log.DebugFormat("Skipping file '{0}'. No change in modification time and size.", relativePath);
                        return null;
                    }
                    if (existingItem.Size == 0)
                    {
                        log.DebugFormat("Ignoring changed file '{0}'. File size is zero.", relativePath);
                        return null;
                    }
                }

                item.IsSubFolder = false;
                item.ModifiedTimeUtc = fileInfo.LastWriteTimeUtc;
                item.Size = fileInfo.Length;
                item.ChangeVersion = new VersionElement(0, tick);
                item.Tick = tick;
                // A file that replaces a live file keeps that file's creation version. A new file,
                // a revived tombstone or a file that replaces a folder gets a fresh one.
                if (existingItem != null && !existingItem.IsTombstone && !existingItem.IsSubFolder)
                {
                    item.CreationVersion = existingItem.CreationVersion;
                }
                else
                {
                    item.CreationVersion = new VersionElement(0, tick);
                }
            }
            return item;
        }

        private void DetectDeletedItems()
        {
            foreach (var item in LocalProvider.GetCommittedFolderItemsNoTombstones(connection, folder.SyncSummary))
            {
                if (cancelled)
                {
                    throw new OperationCanceledException();
                }

                var path = Path.Combine(rootFolder, FilePath.ToLocalPath(item.RelativePath));
                var wasRemoved = false;
                try
                {
                    wasRemoved = (item.IsSubFolder && !volumeSnapshotManager.DirectoryExists(path))
                        || (!item.IsSubFolder && !volumeSnapshotManager.FileExists(path));
                }
                catch (Exception e)
                {
                    // An item whose existence cannot be checked stays live and is checked again on
                    // the next scan; only fatal errors end the scan.
                    if (e.IsFatal())
                    {
                        throw;
                    }

                    log.DebugFormat("Failed to detect deletion of '{0}': {1}", path, e);
                    continue;
                }
                           
                if (wasRemoved)
                {
                    item.IsTombstone = true;
                    item.ChangeVersion = new VersionElement(0, tick);
                    item.Size = -1;
                    item.Tick = tick;
                    LocalProvider.CommitFolderItem(commitFolderItemCommand, item);
                    tick++;
                }
            }
        }

        private struct SubDirectoryPair
        {
            public string Path;
            public DirectoryInfo Info;

            public SubDirectoryPair(string path, DirectoryInfo info)
            {
                this.Path = path;
                this.Info = info;
            }
        }

        private void DetectSubFolderChanges(string topSubFolderPath, DirectoryInfo topDirectoryInfo)
        {
            // Do not detect changes recursively.  Queue subdirectories for the loop below.
            var queue = new Queue<SubDirectoryPair>(1);
            queue.Enqueue(new SubDirectoryPair(topSubFolderPath, topDirectoryInfo));

            while (0 < queue.Count)
            {
                FileSystemInfo[] entries = null;
                var directoryPair = queue.Dequeue();
                var subFolderPath = directoryPair.Path;
                var directoryInfo = directoryPair.Info;
                var cancel = false;

                try
                {
                    entries = directoryInfo.GetFileSystemInfos();

                    // sort by last write time then by name
                    Array.Sort(entries, (x, y) =>
                    {
                        int result = x.LastWriteTimeUtc.CompareTo(y.LastWriteTimeUtc);
                        if (result != 0)
                        {
                            return result;
                        }
                        return x.Name.CompareTo(y.Name);
                    });

                    foreach (var entry in entries)
                    {
                        if (cancelled)
                        {
                            // Cancellation only breaks the loop. The exception is thrown after the
                            // try block, so the catch-all below cannot treat it as a skipped
                            // folder.
                            cancel = true;
                            break;
                        }

                        if (!entry.Exists)
                        {
                            // Came and went
                            continue;
                        }

                        var relativePath = Path.Combine(subFolderPath, entry.Name);
                        var convertedRelativePath = FilePath.FromLocalPath(relativePath);
                        var isDirectory = (entry.Attributes & FileAttributes.Directory) == FileAttributes.Directory;

                        // An excluded directory is neither recorded nor queued, so nothing beneath
                        // it is scanned.
                        if (exclusions.ShouldExclude(entry.FullName, isDirectory))
                        {
                            if (log.IsDebugEnabled)
                            {
                                log.DebugFormat("Skipping '{0}' because it is in the list of exclusions.",
                                    convertedRelativePath);
                            }
                            continue;
                        }

                        if (isDirectory)
                        {
                            // A directory is queued during its parent's pass, so its own item is
                            // committed before anything inside it.
                            queue.Enqueue(new SubDirectoryPair(relativePath, entry as DirectoryInfo));
                        }

                        var existingItem = LocalProvider.GetCommittedFolderItemByPath(getFolderItemCommand,
                            convertedRelativePath, folder.SyncSummary);
                        var item = ProcessEntry(rootFolder, folder, relativePath, entry, existingItem, tick);
                        if (item != null)
                        {
                            LocalProvider.CommitFolderItem(commitFolderItemCommand, item);
                            tick++;
                        }
                    }

                }
                catch (DirectoryNotFoundException e)
                {
                    // A sub-folder removed mid-scan is skipped; items already committed from it
                    // stay in the transaction.
                    log.DebugFormat("Skipping sub-folder '{0}' that seems to have gone away :{1}", subFolderPath,
                        Environment.NewLine + e);
                    continue;
                }
                catch (Exception e)
                {
                    if (e.IsFatal())
                    {
                        throw;
                    }

                    log.WarnFormat("Skipping sub-folder '{0}':{1}", subFolderPath, Environment.NewLine + e);
                    // Any other error skips only this sub-folder, except a corrupt database, which
                    // ends the whole scan.
                    var sqliteException = e as SQLiteException;
                    if (sqliteException != null && sqliteException.ResultCode == SQLiteErrorCode.Corrupt)
                    {
                        throw;
                    }

                    continue;
                }

                if (cancel)
                {
                    throw new OperationCanceledException();
                }
            }
        }
    }
}
