/*
 * Copies sync state from a legacy SQLite database, kept in a .sync directory under the root
 * folder, into the current schema on a given connection. MigrateLegacySyncState acts only if the
 * legacy file exists. It creates a new SyncFolder with a fresh replica id for each legacy folder,
 * then streams the non-tombstone folder items and commits them in transactions of
 * FolderItemBatchSize. RemoveLegacySyncState deletes the legacy directory, so calling it before
 * migrating leaves nothing to migrate. A positive PoisonTick makes migration throw at that tick.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using Velvarel.Core.FS;
using Velvarel.Core.Synchronization;
using Velvarel.Storage.Node;

namespace Velvarel.Node.Sync.Schema.Migration
    {
    internal static class LocalMigrator
        {
        /// <summary>
        /// Number of items committed per transaction, 1000 by default. With 0, no count matches
        /// after an Add, so each folder's items flush in one final transaction. A negative value
        /// makes the List constructor throw.
        /// </summary>
        internal static int FolderItemBatchSize
            {
            get { return batchSize; }
            set { batchSize = value; }
            }

        /// <summary>
        /// A positive value makes item migration throw ApplicationException on the item whose tick
        /// equals it; the default -1 turns the check off.
        /// </summary>
        internal static int PoisonTick
            {
            get { return poisonTick; }
            set { poisonTick = value; }
            }

        /// <summary>
        /// Returns without changes if the legacy metadata file is absent. Folders are migrated
        /// before items because item migration needs the new folder ids and replica keys.
        /// </summary>
        internal static void MigrateLegacySyncState(SQLiteConnection conn, string rootFolder)
            {
            var legacyRoot = Path.Combine(rootFolder, LegacyDirectoryName);
            var legacyDatabaseFile = Path.Combine(legacyRoot, "metadata");

            if (!File.Exists(legacyDatabaseFile))
                {
                log.DebugFormat("No legacy database found at '{0}', skipping migration.", legacyDatabaseFile);
                return;
                }

            log.InfoFormat("Opening legacy database at '{0}' with SQLite v{1}", legacyDatabaseFile, SQLiteConnection.SQLiteVersion);

            using (var legacyConnection = new SQLiteConnection(SQLiteUtil.GetConnectionString(legacyDatabaseFile)))
                {
                legacyConnection.Open();

                var folderMappings = MigrateLegacyFolders(conn, legacyConnection);

                MigrateLegacyFolderItems(conn, legacyConnection, folderMappings);
                }
            }

        /// <summary>
        /// Removes the legacy directory tree through FileSystemUtil.SafeDeleteDirectory, whether or
        /// not migration ran.
        /// </summary>
        internal static void RemoveLegacySyncState(string rootFolder)
            {
            var legacyRoot = Path.Combine(rootFolder, LegacyDirectoryName);
            log.InfoFormat("Deleting any legacy sync state in '{0}'", legacyRoot);

            FileSystemUtil.SafeDeleteDirectory(legacyRoot, true, true);
            }

        /// <summary>
        /// Reads all legacy folders, then creates one SyncFolder per row with a new ReplicaId and a
        /// SyncSummary seeded at the legacy tick. The returned map is keyed on LegacyFolder
        /// instances, which compare by reference.
        /// </summary>
        private static IDictionary<LegacyFolder, SyncFolder> MigrateLegacyFolders(SQLiteConnection conn, SQLiteConnection legacyConnection)
            {
            var legacyFolders = SQLiteUtil.ExecuteReader(legacyConnection, "SELECT FolderId, Tick, CreationTime, LastUpdateTime FROM Folder", null).Select(ReadLegacyFolder).ToList();

            var folderMappings = new Dictionary<LegacyFolder, SyncFolder>();

            foreach (var legacyFolder in legacyFolders)
                {
                var replicaId = ReplicaId.NewId();

                var folder = new SyncFolder
                    {
                    Id = replicaId,
                    Tick = legacyFolder.Tick,
                    SyncSummary = new SyncSummary(replicaId, legacyFolder.Tick),
                    CreationTime = legacyFolder.CreationTime.HasValue ? legacyFolder.CreationTime.Value : DateTime.UtcNow,
                    LastUpdateTime = legacyFolder.LastUpdateTime.HasValue ? legacyFolder.LastUpdateTime.Value : DateTime.UtcNow
                    };

                log.InfoFormat("Creating folder {0}...", GetFolderMappingString(legacyFolder, folder));

                LocalProvider.CreateFolder(conn, folder);

                folderMappings.Add(legacyFolder, folder);

                log.InfoFormat("Folder created: {0}...", GetFolderMappingString(legacyFolder, folder));
                }

            return folderMappings;
            }

        private static LegacyFolder ReadLegacyFolder(SQLiteDataReader row)
            {
            // Column order follows the SELECT in MigrateLegacyFolders, and NULL timestamps stay
            // null here.
            return new LegacyFolder
                {
                Id = row.GetOverlayId(0),
                Tick = (ulong)row.GetInt64(1),
                CreationTime = row.IsDBNull(2) ? null : (DateTime?)row.GetDateTime(2),
                LastUpdateTime = row.IsDBNull(3) ? null : (DateTime?)row.GetDateTime(3)
                };
            }

        /// <summary>
        /// Runs the item query once per mapped folder, in tick order. Each SyncFolderItem gets a
        /// ChangeVersion that pairs the folder's replica key with the legacy tick. Items go into
        /// one shared list, flushed whenever it reaches FolderItemBatchSize and again after each
        /// folder, so a batch never spans two folders.
        /// </summary>
        private static void MigrateLegacyFolderItems(SQLiteConnection conn, SQLiteConnection legacyConnection, IDictionary<LegacyFolder, SyncFolder> folderMappings)
            {
            // The correlated subquery fetches each item's block hashes by tick and yields NULL
            // when there is no matching row.
            const string query = @"SELECT Tick, Path, Size, SubFolder, ModifiedTime, Checksum,
                (SELECT BlockHashes FROM FolderItemBlockHashes bh WHERE bh.Tick = fi.Tick)
                FROM FolderItem fi
                WHERE Tombstone=0
                ORDER BY Tick";

            var folderItemBatch = new List<SyncFolderItem>(FolderItemBatchSize);

            // One commit command is reused for every item across all folders and batches.
            using (var commitFolderItemCommand = LocalProvider.CreateCommitFolderItemCommand(conn))
                {
                foreach (var mapping in folderMappings)
                    {
                    var legacyLocalFolder = mapping.Key;
                    var folder = mapping.Value;

                    var replicaKey = folder.SyncSummary.GetReplicaKey(folder.Id);

                    log.InfoFormat("Migrating folder items for {0}, replica key {1}...", GetFolderMappingString(legacyLocalFolder, folder), replicaKey);

                    foreach (var legacyItem in SQLiteUtil.ExecuteReader(legacyConnection, query, null).Select(ReadLegacyFolderItem))
                        {
                        // Depth comes from the relative path, and the legacy tick serves as both
                        // the item's tick and its version counter.
                        var item = new SyncFolderItem(legacyItem.RelativePath.GetDepth(), folder.Id, legacyItem.Tick, legacyItem.RelativePath)
                            {
                            Tick = legacyItem.Tick,
                            Size = legacyItem.Size,
                            ChangeVersion = new VersionElement(replicaKey, legacyItem.Tick),
                            IsSubFolder = legacyItem.IsSubFolder,
                            IsTombstone = false,
                            ModifiedTimeUtc = legacyItem.ModifiedTimeUtc,
                            Checksum = legacyItem.Checksum,
                            BlockHashes = legacyItem.BlockValidationHashes,
                            };

                        folderItemBatch.Add(item);
                        // The check runs after Add and before any flush, so the batch holding the
                        // poisoned item is never committed while earlier batches stay committed.
                        if (PoisonTick > 0 && PoisonTick == (int)item.Tick)
                            throw new ApplicationException("poison tick failed local migration");

                        // With a size of 1000, items 1 to 1000 commit together and item 1001
                        // starts a new batch.
                        if (folderItemBatch.Count == FolderItemBatchSize)
                            FlushFolderItemBatch(conn, commitFolderItemCommand, folderItemBatch);
                        }

                    // Commits the remainder; for example, 2500 items leave 500 for this flush.
                    if (folderItemBatch.Count > 0)
                        FlushFolderItemBatch(conn, commitFolderItemCommand, folderItemBatch);

                    log.InfoFormat("Completed migrating folder items for {0}, replica key {1}...", GetFolderMappingString(legacyLocalFolder, folder), replicaKey);
                    }
                }
            }

        /// <summary>
        /// Column order follows the item query in MigrateLegacyFolderItems.
        /// </summary>
        private static LegacyFolderItem ReadLegacyFolderItem(SQLiteDataReader row)
            {
            return new LegacyFolderItem
                {
                Tick = (ulong)row.GetInt64(0),
                RelativePath = row.GetSafeString(1),
                Size = row.IsDBNull(2) ? -1 : row.GetInt64(2),
                IsSubFolder = row.GetBoolean(3),
                ModifiedTimeUtc = row.GetSafeDateTime(4),
                Checksum = row.GetByteArray(5),
                BlockValidationHashes = row.GetHashes(6, 20)
                };
            }

        /// <summary>
        /// Commits the whole batch in one transaction and clears the list only afterwards. If a
        /// commit throws, disposing the uncommitted transaction rolls the batch back and the list
        /// keeps its items.
        /// </summary>
        private static void FlushFolderItemBatch(SQLiteConnection conn, SQLiteCommand commitFolderItemCommand, List<SyncFolderItem> folderItemBatch)
            {
            using (var trans = conn.BeginTransaction())
                {
                foreach (var folderItem in folderItemBatch)
                    LocalProvider.CommitFolderItem(commitFolderItemCommand, folderItem);

                trans.Commit();
                }

            folderItemBatch.Clear();
            }

        private static string GetFolderMappingString(LegacyFolder legacyFolder, SyncFolder newFolder)
            {
            return string.Format("legacy '{0}' : new '{1}'", legacyFolder.Id, newFolder.Id);
            }

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(LocalMigrator));

        /// <summary>
        /// Name of the legacy state subdirectory under the root folder.
        /// </summary>
        private const string LegacyDirectoryName = ".sync";

        private static int batchSize = 1000;
        private static int poisonTick = -1;
        }
    }
