/*
 * Keeps a local directory in sync by recording each file and folder's sync metadata in a SQLite
 * database inside a hidden ".velvarel" folder under the root. Initialize opens that database,
 * wipes or migrates it to schema 1.12, and makes sure a Folder row exists. GetChangeBatch scans
 * the disk once per pass and then pages through FolderItem rows in ItemId order, skipping items
 * the other side already knows. ApplyChangeBatch feeds incoming items through a rate-limited
 * applier stage and then merges the batch summary into the stored folder summary. All database
 * work uses clones of one master connection. A SQLite corruption error sets a flag that makes
 * Dispose delete the private folder.
 */
namespace Velvarel.Node.Sync
{
    using Velvarel.Control.Client;
    using Velvarel.Core;
    using Velvarel.Core.Asynchronous;
    using Velvarel.Core.FS;
    using Velvarel.Core.IO;
    using Velvarel.Core.Json;
    using Velvarel.Core.Log;
    using Velvarel.Core.Seda;
    using Velvarel.Core.Synchronization;
    using Velvarel.Node.Sync.Schema.Migration;
    using Velvarel.Node.Sync.Schema.Requests;
    using Velvarel.Storage.Node;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SQLite;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using Directory = Velvarel.Core.FS.Directory;
    using File = Velvarel.Core.FS.File;
    using FileAccess = Velvarel.Core.FS.FileAccess;
    using FileMode = Velvarel.Core.FS.FileMode;
    using FileShare = Velvarel.Core.FS.FileShare;
    using Path = Velvarel.Core.FS.Path;

    /// <summary>
    /// This is the LocalProvider that can be used for synchronizing two directories.
    /// Over time this will evolve to be our providers for sync'ing between different pickles.
    /// The design is that all local changes are just marked in the metadata database but not 
    /// persisted to the database until the remote-provider confirms that all the changes have had metadata updated. 
    /// This allows us to make all the local changes look atomic.
    /// </summary>
    [DebuggerDisplay("{this.rootFolder}")]
    public class LocalProvider : SyncProvider
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(LocalProvider));
        /// <summary>
        /// InitializeDatabase keeps running migration steps until the stored schema version equals
        /// this value; each step must be a branch of its loop, or the loop keeps re-reading the
        /// same version.
        /// </summary>
        private static readonly Version TargetSchemaVersion = new Version(1, 12);

        /// <summary>
        /// Upper bound for the batchSize argument; GetChangeBatch queries batchSize + 1 rows, so
        /// keeping one below int.MaxValue stops that sum from overflowing.
        /// </summary>
        internal const int MaxChangeBatchSize = int.MaxValue - 1;

        private readonly string rootFolder;
        private readonly ExclusionSet exclusions;
        private readonly string replicaName;
        private readonly Velvarel.Control.Client.VelvarelClient client;
        private readonly VolumeSnapshotManager volumeSnapshotManager;
        /// <summary>
        /// Shared with every change applier created during the sync and kept across batches; the
        /// deletes collected here run only when the last batch is applied, then the dictionary is
        /// cleared.
        /// </summary>
        private readonly Dictionary<SyncFolderItem, SyncSummary> delayedSubfolderDeletes;
        /// <summary>
        /// Defaults to a new SyncTerminationHelper when the caller passes null, so it is never null
        /// after construction.
        /// </summary>
        private readonly ISyncTerminationHelper syncTerminationHelper;
        /// <summary> Replica Ids  when device was connected to .. will be used when LocalProvider pocesses a batch
        /// to detect the device has got a new Replica id.  </summary>
        private readonly IList<ReplicaId> oldRemoteReplicaIds; 

        private ReplicaId replicaId;
        /// <summary>
        /// Non-null only while ApplyChangeBatch is running; Cancel may dispose it and set it to
        /// null from another thread.
        /// </summary>
        private RateLimitedStage<ItemApplyJob> applier;

        private string databaseFileName;
        private string privateFolder;
        /// <summary>
        /// Non-null only while DetectLocalChanges runs, so that Cancel can reach the running scan.
        /// </summary>
        private LocalProviderChangeDetector detector;
        /// <summary>
        /// Opened by InitializeDatabase; every other connection in this class is a clone of it, so
        /// it is null before Initialize and after Dispose.
        /// </summary>
        private SQLiteConnection masterConnection;
        /// <summary>
        /// Set by Cancel and never cleared; it stops GetChangeBatch reads and stops
        /// ApplyChangeBatch from updating the folder summary.
        /// </summary>
        private bool cancelled;
        /// <summary>
        /// Null means the next GetChangeBatch call starts a new pass: it rescans the disk and
        /// starts at ItemId.MinValue. Otherwise it holds the last id returned, and the next batch
        /// starts just after it.
        /// </summary>
        private ItemId? lastBatchEndingId; 
        /// <summary>
        /// Set by SetCorruptMetadataIfNeeded when SQLite reports corruption; Dispose then wipes the
        /// private folder so the next run rebuilds the database.
        /// </summary>
        private bool corruptMetadata;
        private bool vssEnabled;


        /// <summary>
        /// Stores the settings and checks that the root exists, throwing ArgumentException if it
        /// does not. It touches neither the database nor the snapshot, so Initialize must run
        /// before any other member.
        /// </summary>
        public LocalProvider(string rootFolder, string replicaName, bool vssEnabled = false, ExclusionSet exclusions = null, ISyncTerminationHelper syncTerminationHelper = null, IList<ReplicaId> oldRemoteReplicaIds = null, Velvarel.Control.Client.VelvarelClient client = null)
        {
            this.rootFolder = rootFolder;
            this.replicaName = replicaName;
            this.exclusions = exclusions;
            this.oldRemoteReplicaIds = oldRemoteReplicaIds;
            this.syncTerminationHelper = syncTerminationHelper ?? new SyncTerminationHelper();
            this.client = client;
            this.vssEnabled = vssEnabled;
            this.delayedSubfolderDeletes = new Dictionary<SyncFolderItem, SyncSummary>();
            this.volumeSnapshotManager = new VolumeSnapshotManager();

            if (!Directory.Exists(rootFolder))
            {
                throw new ArgumentException("Root folder does not exist");
            }
        }

        /// <summary>
        /// When true, ApplyChangeBatch still applies the items but does not merge the batch summary
        /// into the stored folder summary.
        /// </summary>
        internal bool SkipApplyingSyncSummary { private get; set; }

        /// <summary>
        /// True only for the private folder at the top level, compared without case: (true,
        /// ".Velvarel") gives true, and (false, ".velvarel") gives false because a nested folder
        /// with that name is ordinary content.
        /// </summary>
        public static bool IsSkippableDirectory(bool isRoot, string relativeDirName)
        {
            return isRoot && relativeDirName.Equals(".velvarel", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The provider has its own lifecycle of calling initialize multiple times.  It is still illegal to call other members on this interface until
        /// Initialize is called.
        /// </summary>
        public override void Initialize()
        {
            // Once IsInitialized is set, further calls do nothing. If a step throws, the flag
            // stays false and the next call runs every step again.
            if (!this.IsInitialized)
            {
                if (this.vssEnabled)
                {
                    // The snapshot manager is set up for the root only when VSS is enabled; the
                    // detector and file loaders read files through it.
                    this.volumeSnapshotManager.Setup(rootFolder);
                }

                try
                {
                    // The private folder and the migrated database must exist before the Folder
                    // row can be read or created.
                    this.InitializePrivateFolder();
                    this.replicaId = this.CreateFolderMetadataIfNeeded();
                }
                catch (SQLiteException ex)
                {
                    // Flags the corruption so that Dispose wipes the metadata, then rethrows the
                    // original exception to the caller.
                    SetCorruptMetadataIfNeeded(ex);
                    throw;
                }

                this.IsInitialized = true;
            }
        }

        /// <summary>
        /// May run on another thread while a batch is being read or applied. Each field is copied
        /// to a local first, so a concurrent assignment of null cannot slip in between the check
        /// and the call.
        /// </summary>
        public override void Cancel(Action progressAction = null)
        {
            this.ThrowIfNotIsInitialized();

            this.cancelled = true;
            var curDetector = this.detector;
            if (curDetector != null)
            {
                curDetector.Cancel();
            }

            var curApplier = this.applier;
            if (curApplier != null)
            {
                curApplier.Dispose(); // Cancel the queue immediately, rather than end gracefully
                // Clearing the field lets the enqueue loop in ApplyChangeBatch see the null and
                // throw OperationCanceledException.
                this.applier = null;
            }
        }

        public override SyncParameters GetSyncParameters()
        {
            // Initialization is checked before disposal, so an uninitialized provider reports
            // InvalidOperationException first.
            this.ThrowIfNotIsInitialized();
            this.ThrowIfDisposed();

            try
            {
                using (var conn = this.GetConnectionClone())
                {
                    SyncParameters syncParameters = new SyncParameters();

                    SyncFolder syncFolder = GetFolder(conn);
                    // Only the stored folder summary is returned; the caller passes it to the
                    // other side's GetChangeBatch as the target summary.
                    syncParameters.Summary = syncFolder.SyncSummary;

                    return syncParameters;
                }
            }
            catch (SQLiteException ex)
            {
                SetCorruptMetadataIfNeeded(ex);
                throw;
            }
        }

        /// <summary>
        /// Scan through the local changes.
        /// </summary>
        /// <remarks>
        /// Must return changes with contiguous sync versions.
        /// If these are different versions of the same content, then must return changes with contiguous versions per content.
        /// </remarks>
        /// <param name="targetSummary">The summary of what the other side already knows</param>
        /// <param name="batchSize">The maximum number of changes in the batch</param>
        /// <param name="events">The events to report detected items to</param>
        /// <param name="fileLoader">The loader for the items of the returned batch</param>
        /// <returns>A portion of the metadata within the requested version range and consistent with the filter criteria</returns>
        public override ChangeBatchOrdered GetChangeBatch(SyncSummary targetSummary, int batchSize, SyncEvents events, out IFileLoader fileLoader)
        {
            this.ThrowIfNotIsInitialized();
            this.ThrowIfDisposed();
            // batchSize must lie in 1..MaxChangeBatchSize, so queryLimit below is at least 2 and
            // the dropped extra item always leaves at least one change.
            Argument.ThrowIfOutOfRange(batchSize, 1, MaxChangeBatchSize, "batchSize");

            try
            {
                // Scan for changes, but only the first time
                if (!this.lastBatchEndingId.HasValue)
                {
                    // The disk is scanned only at the start of a pass; later batches in the same
                    // pass page through the database as the first scan left it.
                    this.DetectLocalChanges();
                }

                using (var conn = this.GetConnectionClone())
                {
                    SyncFolder myFolder = GetFolder(conn);
                    // A new pass starts at ItemId.MinValue; a continuing pass starts one past the
                    // previous batch's ending id.
                    ChangeBatchOrdered batch = new ChangeBatchOrdered
                    {
                        StartingId = this.lastBatchEndingId.HasValue ?
                            this.lastBatchEndingId.Value.IncrementByOne() : ItemId.MinValue
                    };

                    var nextBatchStartId = batch.StartingId;
                    var queryLimit = batchSize + 1; // The extra +1 to batchSize allows us to determine if there is another batch
                    bool hasRows;
                    do
                    {
                        // Each page of up to queryLimit rows is read from nextBatchStartId. Rows
                        // the target already knows are skipped, so the loop reads further pages
                        // until it has queryLimit changes or runs out of rows.
                        hasRows = false;
                        foreach (SQLiteDataReader reader in SQLiteUtil.ExecuteReader(
                            conn,
                            "SELECT ItemId,ChangeReplicaId,ChangeTick FROM FolderItem fi WHERE ItemId >= @ItemId ORDER BY ItemId LIMIT @Limit",
                            new { ItemId = nextBatchStartId.GetBytes(), Limit = queryLimit }))
                        {
                            // Checked for every row, so a Cancel from another thread stops the
                            // read within one row.
                            if (this.cancelled)
                            {
                                throw new OperationCanceledException("local provider get change batch cancelled");
                            }

                            var next = new ItemVersion(
                                new ItemId((byte[])reader.GetValue(0)),
                                new VersionElement((uint)reader.GetInt32(1), (ulong)reader.GetInt64(2)));

                            hasRows = true;
                            // EndingId advances past skipped rows too, so the next page does not
                            // read them again.
                            batch.EndingId = next.Id;

                            // Don't send items which the other side already knows about.
                            if (!targetSummary.Contains(next.Id, next.ChangeVersion))
                            {
                                batch.Changes.Add(next);

                                // Reaching queryLimit means at least one item lies beyond this
                                // batch, so reading can stop.
                                if (batch.Changes.Count >= queryLimit)
                                {
                                    break;
                                }
                            }
                        }

                        // Even when every row on a page was skipped, the next page starts after
                        // the last row read, so long runs of known items cannot stall the loop.
                        nextBatchStartId = batch.EndingId.IncrementByOne();
                    } while (hasRows && batch.Changes.Count < queryLimit);

                    // Fix-up the item summaries
                    ItemVersion prev = null;
                    // Each item's summary is the folder summary projected over the half-open range
                    // [its id, next item's id). The ranges therefore tile the batch without
                    // overlap, and the last item's range is set below.
                    foreach (var item in batch.Changes)
                    {
                        if (prev != null)
                        {
                            prev.ItemSummary = myFolder.SyncSummary.Project(prev.Id, item.Id, isInclusiveUpperBound: false);
                        }

                        prev = item;
                    }

                    // Fewer than queryLimit changes means the table ran out. For example, with
                    // batchSize 2, queryLimit is 3; finding A, B and C makes this false, while
                    // finding only A and B makes it true.
                    batch.IsLastBatch = batch.Changes.Count < queryLimit;
                    if (batch.IsLastBatch)
                    {
                        // The last batch claims everything up to ItemId.MaxValue, so its summary
                        // also covers ids beyond the last row.
                        batch.EndingId = ItemId.MaxValue;
                        // The pass is complete, so the next call scans the disk again.
                        this.lastBatchEndingId = null;
                        if (prev != null)
                        {
                            prev.ItemSummary = myFolder.SyncSummary.Project(prev.Id, ItemId.MaxValue, isInclusiveUpperBound: true);
                        }
                    }
                    else
                    {
                        // Exclude the last item for technical reasons
                        batch.Changes.RemoveAt(batch.Changes.Count - 1);
                        // Continuing the example, C is dropped and EndingId becomes B. The next
                        // call starts just past B, so C is read again there.
                        batch.EndingId = batch.Changes.Last().Id;
                        nextBatchStartId = batch.EndingId.IncrementByOne();
                        // Remembered so that the next call continues this pass instead of
                        // rescanning.
                        this.lastBatchEndingId = batch.EndingId;
                    }

                    if (batch.Changes.Count > 0)
                    {
                        events.OnItemsDetected(new ItemsDetectedEventArgs { ItemsDetected = batch.Changes.Count });
                    }

                    // Covers [StartingId, EndingId] inclusive. The receiving side merges this
                    // summary into its own after applying the changes.
                    batch.BatchSummary = myFolder.SyncSummary.Project(batch.StartingId, batch.EndingId, isInclusiveUpperBound: true);

                    // The loader gets its own connection clone, and the caller owns it. Disposing
                    // it closes that clone and flushes any pending checksum writes. Loader errors
                    // reuse this provider's corruption flag.
                    fileLoader = new FileLoader(this.rootFolder, myFolder, this.volumeSnapshotManager, this.GetConnectionClone(), this.SetCorruptMetadataIfNeeded);
                    return batch;
                }
            }
            catch (SQLiteException ex)
            {
                SetCorruptMetadataIfNeeded(ex);
                throw;
            }
        }

        /// <summary>
        /// This method must atomically do the following:
        /// <list type="number">
        /// <item>Use the given policy to resolve conflicts between the changes in the provided batch and
        /// local changes detected in the session.</item>
        /// <item>Use the resolved changes to update the state of the provider so that when it detects changes these will no longer be recognized as unknown changes
        /// as they will have been synced.</item>
        /// <item>Atomically update the speciefied version vector to reflect the full scope of changes covered by the given change batch.  The individual items
        /// updated in step 1 may be only a portion of the total batch scope due to resolution of conflicts</item>
        /// </list>
        /// </summary>
        /// <param name="batch">The changes to apply</param>
        /// <param name="policy">The policy for resolving conflicts.  If unknown, then use ApplicationDefined so that event handlers are notified of conflicts in case they register handlers</param>
        /// <param name="loader">The loader for the items of the batch</param>
        public override void ApplyChangeBatch(ChangeBatchOrdered batch, ConflictResolutionPolicy policy, IFileLoader loader, SyncEvents events, ISyncCancel syncCancelToken)
        {
            this.ThrowIfNotIsInitialized();
            this.ThrowIfDisposed();
            try
            {
                // The folder row is read on a short-lived clone that is closed before any change
                // is applied.
                SyncFolder myFolder;
                using (SQLiteConnection conn = this.GetConnectionClone())
                {
                    myFolder = GetFolder(conn);
                }

                // This logs at Info level for every batch, including its size, range and both
                // summaries.
                Log.InfoFormat(
                    "Applying {0} changes to folder {1} from starting id {2} to ending id {3} {4} conflictPolicy = {5}. batchSummary = {6}, folderSummary = {7}",
                    batch.Changes.Count,
                    myFolder.Id,
                    batch.StartingId,
                    batch.EndingId,
                    batch.EndingId == ItemId.MaxValue ? "(last)" : string.Empty,
                    policy,
                    batch.BatchSummary,
                    myFolder.SyncSummary);

                // Local file state is read through a separate loader over its own clone, not
                // through the incoming loader. Disposing it at the end of the block flushes its
                // queued checksum writes.
                using (var validationLoader = new FileLoader(this.rootFolder, myFolder, this.volumeSnapshotManager, GetConnectionClone()))
                using (var changeApplier = new LocalProviderChangeApplier(
                    this.GetConnectionClone(),
                    this.replicaName,
                    myFolder,
                    this.rootFolder,
                    this.privateFolder,
                    policy,
                    this.volumeSnapshotManager,
                    loader,
                    validationLoader,
                    this.client,
                    batch,
                    events,
                    syncCancelToken,
                    this.syncTerminationHelper,
                    this.delayedSubfolderDeletes))
                {
                    // Stored in a field so that Cancel can dispose the stage from another thread.
                    this.applier = new RateLimitedStage<ItemApplyJob>(changeApplier);

                    if (this.client != null)
                    {
                        // allow (block) upload of new or modified content while we are writing changes
                        this.client.AddDownloadStage(this.applier, false);
                    }

                    // Every job is kept so that failures recorded on the jobs can be inspected
                    // after Flush returns.
                    List<ItemApplyJob> jobList = new List<ItemApplyJob>(batch.Changes.Count);
                    try
                    {
                        foreach (var item in batch.Changes)
                        {
                            // Checksums are not required here, so a FileLoader source does not
                            // hash files just to describe the change.
                            var change = loader.GetItem(item, null, false);
                            var job = new ItemApplyJob
                            {
                                ItemMetadata = item,
                                SourceItem = change,
                                Size = change.Size
                            };

                            jobList.Add(job);
                            // This check runs before each enqueue, so cancellation stops the batch
                            // before the next job is queued.
                            if (this.applier == null)
                            {
                                // Cancel() can set applier to null once our reference falls out of scope
                                throw new OperationCanceledException("change application cancelled");
                            }

                            // work item queue checks its concurrent stop time limit constraint every EnqueueBlocking() operation
                            // so enqueue item operations are paced at the same rate a queued item is reporting completion
                            this.applier.EnqueueBlocking(job);
                        }

                        // block until all changes are applied, unless cancellation is requested
                        this.applier.Flush();
                    }
                    catch (OperationCanceledException)
                    {
                        // A corruption failure on any job takes priority over the cancellation;
                        // the SQLiteException it throws reaches the outer catch, which flags the
                        // metadata.
                        ThrowSQLiteExceptionIfCorruptFound(jobList);
                        throw;
                    }

                    // After a normal flush, corruption is raised first and then the first
                    // job-level cancellation, each with its original stack; other job failures are
                    // not rethrown here.
                    ThrowSQLiteExceptionIfCorruptFound(jobList);
                    OperationCanceledException cancelException =
                        (from job in jobList select job.Failure).OfType<OperationCanceledException>().FirstOrDefault();
                    if (cancelException != null)
                    {
                        ExceptionUtil.PreserveStackTrace(cancelException);
                        throw cancelException;
                    }

                    // Delayed folder deletes run only after the last batch. Sorting paths in
                    // descending order, ignoring case, puts children before parents: "a/b" sorts
                    // before "a", so the inner folder is removed before its parent.
                    if (batch.IsLastBatch && delayedSubfolderDeletes.Count > 0)
                    {
                        var subFoldersToDelete =
                            delayedSubfolderDeletes.OrderByDescending(d => d.Key.RelativePath, StringComparer.InvariantCultureIgnoreCase);
                        Log.InfoFormat("Applying {0} delayed sub-folder deletes", delayedSubfolderDeletes.Count);
                        changeApplier.ApplyDelayedSubFolderDeletes(subFoldersToDelete);
                        delayedSubfolderDeletes.Clear();
                    }
                }

                // The folder row is read again on a fresh clone, so the merge starts from the row
                // as stored after the items were applied, not from the copy read before.
                if (!cancelled && !SkipApplyingSyncSummary)
                {
                    // Update the sync folder and all items after the conflict policy is applied
                    using (SQLiteConnection conn = this.GetConnectionClone())
                    {
                        myFolder = GetFolder(conn);
                        // Merging the batch summary marks the whole batch range as known, even
                        // items that conflict resolution left unchanged.
                        myFolder.SyncSummary.Union(batch.BatchSummary);
                        UpdateFolder(conn, myFolder);
                        Log.InfoFormat("Applied changes to folder {0}, batchSummary = {1}, folderSummary = {2}", replicaId, batch.BatchSummary, myFolder.SyncSummary);
                    }
                }
            }
            catch (SQLiteException ex)
            {
                SetCorruptMetadataIfNeeded(ex);
                throw;
            }
            finally
            {
                // This runs on every exit path; the stage is detached from the client before it is
                // disposed. If Cancel already disposed it, the field is null and this block is
                // skipped.
                if (this.applier != null)
                {
                    if (this.client != null)
                    {
                        client.RemoveDownloadStage(this.applier);
                    }

                    this.applier.Dispose();
                    this.applier = null;
                }
            }
        }

        /// <summary>
        /// Returns all live items in descending ItemId order, mapping each row through
        /// ReadFolderItem with the given summary.
        /// </summary>
        internal static IEnumerable<SyncFolderItem> GetCommittedFolderItemsNoTombstones(SQLiteConnection connection, SyncSummary summary)
        {
            return SQLiteUtil.ExecuteReader(
                connection,
                @"
                SELECT ItemId, Path, Size, SubFolder, Tombstone, ChangeReplicaId, ChangeTick, Checksum, ModifiedTime, Tick
                FROM FolderItem
                WHERE Tombstone = 0
                ORDER BY ItemId DESC",
                null).Select(row => ReadFolderItem(row, summary));
        }

        /// <summary>
        /// The caller owns the returned command and reuses it for many lookups; it is disposed here
        /// only if setting it up throws.
        /// </summary>
        internal static SQLiteCommand CreateGetCommittedFolderItemByPathCommand(SQLiteConnection conn)
        {
            var cmd = new SQLiteCommand(conn);
            try
            {
                cmd.CommandText = LocalProvider.GetCommittedFolderItemByPathCommandText;
                cmd.Parameters.Add("@Path", DbType.String);
                return cmd;
            }
            catch
            {
                cmd.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns the first row whose path matches, or null if no row does.
        /// </summary>
        internal static SyncFolderItem GetCommittedFolderItemByPath(SQLiteCommand cmd, string relativePath, SyncSummary summary)
        {
            cmd.Parameters[@"@Path"].Value = relativePath;
            using (SQLiteDataReader reader = SQLiteUtil.Instance.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    return ReadFolderItem(reader, summary);
                }
            }

            return null;
        }

        /// <summary>
        /// Prepared once with empty parameters; GetCommittedFolderItemByMetadata fills them in for
        /// each lookup.
        /// </summary>
        internal static SQLiteCommand CreateGetCommittedFolderItemByMetadata(SQLiteConnection conn)
        {
            var cmd = new SQLiteCommand(conn);
            try
            {
                cmd.CommandText = GetCommittedFolderItemByMetadataCommandText;
                cmd.Parameters.Add("@ItemId", DbType.Binary);
                cmd.Parameters.Add("@ChangeReplicaId", DbType.Int32);
                cmd.Parameters.Add("@ChangeTick", DbType.Int64);
                return cmd;
            }
            catch
            {
                cmd.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Matches the id and the exact change version, so an item that has since changed to
        /// another version gives null.
        /// </summary>
        internal static SyncFolderItem GetCommittedFolderItemByMetadata(
            SQLiteCommand cmd,
            ItemVersion metadata,
            SyncSummary summary)
        {
            cmd.Parameters["@ItemId"].Value = metadata.Id.GetBytes();
            cmd.Parameters["@ChangeReplicaId"].Value = metadata.ChangeVersion.Replica;
            cmd.Parameters["@ChangeTick"].Value = metadata.ChangeVersion.Tick;
            using (SQLiteDataReader reader = SQLiteUtil.Instance.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    return ReadFolderItem(reader, summary);
                }
            }

            return null;
        }

        internal static SQLiteCommand CreateCommitFolderItemCommand(SQLiteConnection conn)
        {
            var cmd = new SQLiteCommand(conn);
            try
            {
                cmd.CommandText = CommitFolderItemCommandText;
                cmd.Parameters.Add("@ItemId", DbType.Binary);
                cmd.Parameters.Add("@Tick", DbType.Int64);
                cmd.Parameters.Add("@Path", DbType.String);
                cmd.Parameters.Add("@Size", DbType.Int64);
                cmd.Parameters.Add("@ChangeReplicaId", DbType.Int32);
                cmd.Parameters.Add("@ChangeTick", DbType.Int64);
                cmd.Parameters.Add("@SubFolder", DbType.Boolean);
                cmd.Parameters.Add("@Tombstone", DbType.Boolean);
                cmd.Parameters.Add("@ModifiedTime", DbType.DateTime);
                cmd.Parameters.Add("@Checksum", DbType.Binary);
                cmd.Parameters.Add("@BlockHashes", DbType.Binary);
                return cmd;
            }
            catch
            {
                cmd.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Writes both the FolderItem row and its block hashes, keyed by Tick. Tombstones and
        /// folders store null size, time and checksum; ReadFolderItem reads a null size back as -1.
        /// </summary>
        internal static void CommitFolderItem(SQLiteCommand cmd, SyncFolderItem item)
        {
            cmd.Parameters[@"@ItemId"].Value = item.Id.GetBytes();
            cmd.Parameters[@"@Tick"].Value = item.Tick;
            cmd.Parameters[@"@Path"].Value = item.RelativePath;
            cmd.Parameters[@"@Size"].Value = item.IsTombstone || item.IsSubFolder ? (long?)null : item.Size;
            cmd.Parameters[@"@ChangeReplicaId"].Value = item.ChangeVersion.Replica;
            cmd.Parameters[@"@ChangeTick"].Value = item.ChangeVersion.Tick;
            cmd.Parameters[@"@SubFolder"].Value = item.IsSubFolder;
            cmd.Parameters[@"@Tombstone"].Value = item.IsTombstone;
            cmd.Parameters[@"@ModifiedTime"].Value = item.IsTombstone || item.IsSubFolder ? (DateTime?)null : item.ModifiedTimeUtc;
            cmd.Parameters[@"@Checksum"].Value = item.IsTombstone || item.IsSubFolder ? null : item.Checksum;
            // The 20 passed with the hashes matches the SHA-1 digest length of 20 bytes used for
            // the block hashes.
            cmd.Parameters[@"@BlockHashes"].Value = SQLiteUtil.SerializeHashes(item.BlockHashes, 20);
            SQLiteUtil.Instance.ExecuteNonQuery(cmd);
        }

        internal static SQLiteCommand CreateSaveCommittedChecksums(SQLiteConnection conn)
        {
            var cmd = new SQLiteCommand(conn);
            try
            {
                // The update applies only while the path and change version still match the row,
                // so a checksum computed for an older version is not stored on a newer one. The
                // block-hash row is keyed by the Tick found by path alone.
                cmd.CommandText = @"
                    UPDATE FolderItem SET Checksum = @Checksum, Size = @Size WHERE Path = @Path AND ChangeReplicaId = @ChangeReplicaId AND ChangeTick = @ChangeTick;
                    INSERT OR REPLACE INTO FolderItemBlockHashes(Tick, BlockHashes)
                    VALUES((SELECT Tick FROM FolderItem WHERE Path = @Path), @BlockHashes);";
                cmd.Parameters.Add("@Path", DbType.String);
                cmd.Parameters.Add("@Checksum", DbType.Binary);
                cmd.Parameters.Add("@ChangeReplicaId", DbType.Int32);
                cmd.Parameters.Add("@ChangeTick", DbType.Int64);
                cmd.Parameters.Add("@BlockHashes", DbType.Binary);
                cmd.Parameters.Add("@Size", DbType.Int64);
                return cmd;
            }
            catch
            {
                cmd.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Writes one queued checksum; FileLoader.SaveChecksum calls it for each item inside a
        /// single transaction.
        /// </summary>
        internal static void SaveCommittedChecksums(SQLiteCommand cmd, ItemChange change)
        {
            cmd.Parameters["@Path"].Value = change.RelativePath;
            cmd.Parameters["@Checksum"].Value = change.Checksum;
            cmd.Parameters["@ChangeReplicaId"].Value = change.ChangeVersion.Replica;
            cmd.Parameters["@ChangeTick"].Value = change.ChangeVersion.Tick;
            cmd.Parameters["@BlockHashes"].Value = SQLiteUtil.SerializeHashes(change.BlockHashes, 20);
            cmd.Parameters["@Size"].Value = change.Size;

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// The column positions must match the SELECT lists in the command texts below, with block
        /// hashes at index 10.
        /// </summary>
        internal static SyncFolderItem ReadFolderItem(SQLiteDataReader row, SyncSummary summary)
        {
            return new SyncFolderItem(summary, new ItemId((byte[])row.GetValue(0)), row.GetSafeString(1))
            {
                Size = row.IsDBNull(2) ? -1 : row.GetInt64(2),
                IsSubFolder = row.GetBoolean(3),
                IsTombstone = row.GetBoolean(4),
                ChangeVersion = new VersionElement((uint)row.GetInt32(5), (ulong)row.GetInt64(6)),
                Checksum = row.GetByteArray(7),
                ModifiedTimeUtc = row.GetSafeDateTime(8),
                Tick = (ulong)row.GetInt64(9),
                BlockHashes = row.GetHashes(10, 20)
            };
        }

        internal static SyncFolder GetFolder(SQLiteConnection conn)
        {
            // Returns the first Folder row, or null before CreateFolderMetadataIfNeeded has
            // created one.
            return SQLiteUtil.ExecuteReader(conn, GetFolderCommandText, null).Select(ReadFolder).FirstOrDefault();
        }

        internal static void CreateFolder(SQLiteConnection conn, SyncFolder folder)
        {
            SQLiteUtil.ExecuteNonQuery(
                conn,
                CreateFolderCommandText,
                new
                {
                    FolderId = folder.Id.GetBytes(),
                    Tick = folder.Tick,
                    SyncSummary = JsonUtil.Serialize(folder.SyncSummary),
                    CreationTime = folder.CreationTime,
                    LastUpdateTime = folder.LastUpdateTime
                });
        }

        internal static void UpdateFolder(SQLiteConnection conn, SyncFolder folder)
        {
            // Replaces the single folder row and stamps LastUpdateTime with the current UTC time.
            SQLiteUtil.ExecuteNonQuery(
                conn,
                @"INSERT OR REPLACE INTO Folder(FolderId, Tick, SyncSummary, LastUpdateTime) VALUES(@FolderId, @Tick, @SyncSummary, @Now)",
                new
                {
                    FolderId = folder.Id.GetBytes(),
                    Tick = folder.Tick,
                    SyncSummary = JsonUtil.Serialize(folder.SyncSummary),
                    Now = DateTime.UtcNow
                });
        }

        internal static SyncFolder ReadFolder(SQLiteDataReader row)
        {
            // The sync summary is stored as JSON text and deserialized here.
            return new SyncFolder
            {
                Id = new ReplicaId(row.GetByteArray(0)),
                Tick = (ulong)row.GetInt64(1),
                SyncSummary = JsonUtil.Deserialize<SyncSummary>(row.GetString(2))
            };
        }

        /// <summary>
        /// We use connection pooling so each connection is really long lived.
        /// Clone them as needed for use in our methods.
        /// </summary>
        internal SQLiteConnection GetConnectionClone()
        {
            // Throws if masterConnection is null, that is, before Initialize or after Dispose.
            return (SQLiteConnection)this.masterConnection.Clone();
        }

        protected override void Dispose(bool disposing)
        {
            // The base class is disposed first, then the master connection is closed before any
            // wipe, so the database file is not held open while its folder is deleted.
            base.Dispose(disposing);

            if (this.masterConnection != null)
            {
                // Only need to close the master because the pool returned clones are actually wrappers around this same instance
                this.masterConnection.Close();
                this.masterConnection = null;
            }

            if (corruptMetadata)
            {
                Log.WarnFormat("Corrupt metadata detected. Attempting to deleting private folder '{0}'.", privateFolder);
                WipeLocalState();
            }

            if (this.volumeSnapshotManager != null)
            {
                this.volumeSnapshotManager.Close(true, true);
            }

            if (this.detector != null)
            {
                this.detector.Dispose();
                this.detector = null;
            }

            if (this.applier != null)
            {
                this.applier.Dispose();
                this.applier = null;
            }
        }

        private void SetCorruptMetadataIfNeeded(SQLiteException sqliteEx)
        {
            // Only the Corrupt result code counts; null or any other code leaves the flag
            // unchanged.
            if (sqliteEx != null && sqliteEx.ResultCode == SQLiteErrorCode.Corrupt)
            {
                corruptMetadata = true;
            }
        }

        private void ThrowIfNotIsInitialized()
        {
            if (!this.IsInitialized)
            {
                throw new InvalidOperationException("The provider is not initialized yet. Invoke Initialize before this operation.");
            }
        }

        private void DetectLocalChanges()
        {
            try
            {
                // The field is set before the scan starts so that Cancel can stop it; the finally
                // block disposes the detector and clears the field whether or not the scan
                // succeeds.
                this.detector = new LocalProviderChangeDetector(this.GetConnectionClone(), this.rootFolder, this.exclusions, this.volumeSnapshotManager);
                this.detector.DetectChanges();
            }
            finally
            {
                if (this.detector != null)
                {
                    this.detector.Dispose();
                    this.detector = null;
                }
            }
        }

        /// <summary>
        /// Inside one transaction, reads the folder row or creates one with a new replica id, tick
        /// 0 and a summary starting at (newId, 0). An existing row keeps its id, so the replica
        /// identity lasts across runs.
        /// </summary>
        private ReplicaId CreateFolderMetadataIfNeeded()
        {
            SyncFolder folder;
            using (var conn = this.GetConnectionClone())
            using (var txn = conn.BeginTransaction())
            {
                folder = GetFolder(conn);
                if (folder == null)
                {
                    DateTime now = DateTime.UtcNow;
                    ReplicaId newId = ReplicaId.NewId();
                    folder = new SyncFolder
                    {
                        Id = newId,
                        Tick = 0,
                        SyncSummary = new SyncSummary(newId, 0),
                        CreationTime = now,
                        LastUpdateTime = now
                    };
                    CreateFolder(conn, folder);
                }

                txn.Commit();
            }

            return folder.Id;
        }

        private void InitializePrivateFolder()
        {
            // This is the folder that IsSkippableDirectory excludes from sync.
            this.privateFolder = Path.Combine(this.rootFolder, ".velvarel");
            this.databaseFileName = Path.Combine(this.privateFolder, DatabaseFileName);

            // A marker left by an earlier failed wipe triggers another wipe before the database is
            // opened.
            if (File.Exists(Path.Combine(this.privateFolder, ResetLocalStateMarkerName)))
            {
                WipeLocalState();
            }

            // The private folder is recreated and hidden after a possible wipe, and before the
            // database file inside it is opened.
            FileSystemUtil.EnsureHiddenDirectory(this.privateFolder);
            this.InitializeDatabase();
        }

        internal const string CreateFolderCommandText = @"INSERT OR REPLACE INTO Folder(FolderId, Tick, SyncSummary, CreationTime, LastUpdateTime) VALUES(@FolderId, @Tick, @SyncSummary, @CreationTime, @LastUpdateTime)";
        /// <summary>
        /// Block hashes come from a correlated subquery on the row's Tick, giving index 10 for
        /// ReadFolderItem.
        /// </summary>
        internal const string GetCommittedFolderItemByPathCommandText = @"
            SELECT ItemId, Path, Size, SubFolder, Tombstone, ChangeReplicaId, ChangeTick, Checksum, ModifiedTime, fi.Tick,
                (SELECT BlockHashes FROM FolderItemBlockHashes bh WHERE bh.Tick = fi.Tick)
            FROM FolderItem fi
            WHERE Path = @Path";
        internal const string GetCommittedFolderItemByMetadataCommandText = @"
            SELECT ItemId, Path, Size, SubFolder, Tombstone, ChangeReplicaId, ChangeTick, Checksum, ModifiedTime, fi.Tick,
                    (SELECT BlockHashes FROM FolderItemBlockHashes bh WHERE bh.Tick = fi.Tick)
            FROM FolderItem fi
            WHERE ItemId = @ItemId AND ChangeReplicaId = @ChangeReplicaId AND ChangeTick = @ChangeTick";
        internal const string GetFolderCommandText = @"SELECT FolderId, Tick, SyncSummary FROM Folder";
        internal const string CommitFolderItemCommandText = @"
            INSERT OR REPLACE INTO FolderItem(ItemId, Tick, Path, Size, ChangeReplicaId, ChangeTick, SubFolder, Tombstone, ModifiedTime, Checksum)
            VALUES(@ItemId, @Tick, @Path, @Size, @ChangeReplicaId, @ChangeTick, @SubFolder, @Tombstone, @ModifiedTime, @Checksum);
            INSERT OR REPLACE INTO FolderItemBlockHashes(Tick, BlockHashes) VALUES(@Tick, @BlockHashes);";

        /// <summary>
        /// The exception Data key under which FileLoader records the relative path of the item that
        /// failed.
        /// </summary>
        internal const string GetItemRelativePathKey = "LocalProvider.GetItem.ItemRelativePath";

        internal const string ResetLocalStateMarkerName = "resetLocalState";

        /// <summary>
        /// 100 MiB, or 104857600 bytes. Files at or above it are read with a 1 MiB buffer, and
        /// files above it get Info-level checksum logging.
        /// </summary>
        private const long LargeFileToChecksumThreshold = 100 * 1024 * 1024;

        private const string DatabaseFileName = "metadata";

        private void InitializeDatabase()
        {
            Log.InfoFormat("Opening {0} with SQLite v{1}", DatabaseFileName, SQLiteConnection.SQLiteVersion);

            // The master connection is opened here, before anything else touches the database.
            this.masterConnection = new SQLiteConnection(SQLiteUtil.GetConnectionString(this.databaseFileName));
            SQLiteUtil.Instance.OpenConnection(this.masterConnection);

            Version version;
            using (var connection = this.GetConnectionClone())
            {
                version = SQLiteUtil.GetLatestSchemaVersion(connection);
            }

            // The first release increased the schema version to 1.1 before anyone actually consumed it.  Because of this we can
            // know early on that version 1.1 is actually a test build and destructively delete it.  1.1 doesn't migrate forward maintaining its schema version
            // order to get here so nothing can be carried forward from 1.1.
            // Skip detection of legacy test build with version 1.1 if we just reset
            if (((version > new Version(0, 0)) && (version < new Version(1, 11))) || this.IsResetNeeded())
            {
                // The master is closed before the wipe and reopened afterwards, which creates a
                // new empty database file.
                this.masterConnection.Close();
                WipeLocalState();

                this.masterConnection = new SQLiteConnection(SQLiteUtil.GetConnectionString(this.databaseFileName));
                this.masterConnection.Open();
            }

            using (var connection = this.GetConnectionClone())
            {
                do
                {
                    // Version 0.0 means no schema yet; the 1.11 script builds it in one step.
                    if (version.Major == 0 && version.Minor == 0)
                    {
                        MigrateViaScript(connection, new Version(1, 11));
                    }
                    else if (version.Major == 1 && version.Minor == 11)
                    {
                        // 1.12 is all 1.11 with the DB migrated. The upgrade is broken up into two parts to have the upgrade occur
                        // locally on disk and avoid running out of memory from a single SQLite transaction, especially on low-memory indevs.

                        var next = new Version(1, 12);
                        MigrateViaScript(connection, next, skipSchemaVersionUpdate: true);
                        LocalMigrator.MigrateLegacySyncState(connection, this.rootFolder);
                        SQLiteUtil.InsertSchemaVersion(connection, next);// Schema version insert happens after legacy sync state is migrated since crash recovery relies on this
                        // Legacy state is removed only after 1.12 has been recorded.
                        LocalMigrator.RemoveLegacySyncState(this.rootFolder);
                    }

                    // Re-read after every step; the loop ends only when the stored version equals
                    // TargetSchemaVersion.
                    version = SQLiteUtil.GetLatestSchemaVersion(connection);
                }
                while (version != TargetSchemaVersion);
            }
        }

        /// <summary>
        /// Called before migration. Returns true when the stored summary refers to any of the given
        /// old remote replica ids, so the local metadata is discarded and rebuilt.
        /// </summary>
        private bool IsResetNeeded()
        {
            // if Old remote replica Ids is null or empty , no , there is no reset needed.
            // Early on when remote connect is processed there will be a disconnect and sync will be started
            // and this class is invoked.
            if (this.oldRemoteReplicaIds == null || this.oldRemoteReplicaIds.Count == 0)
            {
                return false;
            }

            SyncFolder folder = null;
            using (var connection = this.GetConnectionClone())
            {
                // if folder is null then no reset is required
                folder = GetFolder(connection);
                if (folder == null)
                {
                    return false;
                }
            }

            foreach (ReplicaId oldId in this.oldRemoteReplicaIds)
            {
                if (folder.SyncSummary.ContainsReplica(oldId))
                {
                    Log.WarnFormat("Local folder reset is required because sync summary contains old replica Id {0}.  Local SyncSummary={1}", 
                        oldId, folder.SyncSummary);
                    return true;
                }
            }

            return false;
        }
        
        private void ThrowSQLiteExceptionIfCorruptFound(List<ItemApplyJob> applyJobs)
        {
            // Picks the first job failure that is a SQLiteException with the Corrupt code; other
            // failures are ignored here.
            SQLiteException corruptException = (from job in applyJobs 
                                                    select job.Failure into ex 
                                                           where ex is SQLiteException 
                                                           select ex as SQLiteException into sqlEx 
                                                           where sqlEx.ResultCode == SQLiteErrorCode.Corrupt select sqlEx).
                                                           FirstOrDefault();
            if (corruptException != null)
            {
                // The exception is rethrown with its original stack kept, so the outer catch flags
                // the corruption.
                ExceptionUtil.PreserveStackTrace(corruptException);
                throw corruptException;
            }
        }

        /// <summary>
        /// Deletes the whole private folder, database included. Fatal exceptions propagate; any
        /// other failure is logged and leaves a marker file so the next Initialize tries again.
        /// Startup continues with whatever files remain.
        /// </summary>
        private void WipeLocalState()
        {
            Log.InfoFormat("Wiping the old {0} folder", privateFolder);

            try
            {
                // Delete is recursive, so the database, marker and any other files in the folder
                // go with it.
                Directory.Delete(privateFolder, true);
            }
            catch (Exception ex)
            {
                if (ExceptionUtil.IsFatal(ex))
                {
                    throw;
                }

                // Can't delete folder or files.. have to live with them.  
                // The migrate will not fail because it will not try to create an existing table
                Log.ErrorFormat("Wiping the old {0} folder failed: {1}", privateFolder, ex);

                try
                {
                    // In the case when we fail for some reason for instance a process locked up a file
                    // we will leave a marker to do a reset the next time the service starts.
                    Log.InfoFormat("Create reset local state marker file at {0}", privateFolder);
                    // InitializePrivateFolder checks for this marker on the next start.
                    FileSystemUtil.CreateEmptyFile(Path.Combine(privateFolder, ResetLocalStateMarkerName));
                }
                catch (Exception e)
                {
                    if (ExceptionUtil.IsFatal(e))
                    {
                        throw;
                    }

                    Log.ErrorFormat("Failed to create reset local state marker file at {0}", privateFolder);
                }

                // Keep going despite the problem, it is better to run in a compromised state and self heal
                // than to not run at all.
                return;
            }

            // Keep the folder hidden after re-creating it.
            FileSystemUtil.EnsureHiddenDirectory(privateFolder);

            Log.InfoFormat("Wiping the old {0} folder succeeded", privateFolder);
        }

        /// <summary>
        /// Runs the script named after the version, for example "Sync_1_12.sql" for 1.12. It
        /// records that version unless the caller will insert the version row itself after extra
        /// steps.
        /// </summary>
        private void MigrateViaScript(SQLiteConnection connection, Version version, bool skipSchemaVersionUpdate = false)
        {
            Log.InfoFormat("Performing Synchronization Folder schema migration to V{0}.", version);

            string scriptName = string.Format(CultureInfo.InvariantCulture, "Sync_{0}_{1}.sql", version.Major, version.Minor);
            SQLiteUtil.ExecuteScriptResource(connection, scriptName);
            if (!skipSchemaVersionUpdate)
            {
                SQLiteUtil.InsertSchemaVersion(connection, version);
            }
            Log.InfoFormat("Synchronization Folder schema migration to V{0} completed.", version);
        }

        /// <summary>
        /// Loads items, their checksums and their contents from the local folder.
        /// </summary>
        internal class FileLoader : IFileLoader, IDisposable
        {
            /// <summary>
            /// Pending checksum writes are flushed once more than this many distinct paths are
            /// queued, that is, at the 201st.
            /// </summary>
            const int ItemChecksumBatchSize = 200;

            private readonly string rootFolder;
            private readonly VolumeSnapshotManager volumeSnapshotManager;
            private readonly SQLiteConnection connection;
            private readonly SyncFolder folder;
            /// <summary>
            /// Streams currently being read, so that Cancel or Dispose can close them from another
            /// thread; every access locks the set.
            /// </summary>
            private readonly HashSet<Stream> streamsInProgress = new HashSet<Stream>();
            
            // Hint for Async tests
            // Set a Fault Injection Point that is upstream from the callers of ComputeFileChecksumsAsync.
            // If Dispose() is called between starting the Asynchronous method ComputeFileChecksumAsync -and- when
            // the FileLoader is called Dispose() in the syncHandler's finally will result in ObjectDisposedException
            internal Action ComputeFileChecksumsAsyncFaultInjector { get; set; }

            /// <summary>
            /// Optional; when set, it forwards SQLite errors to the owning provider's corruption
            /// flag.
            /// </summary>
            private Action<SQLiteException> setCorruptMetadataIfNeeded;
            private bool disposed;

            // Save one operation per file
            private readonly Dictionary<string, ItemChange> itemsWithChecksumsToSave = new Dictionary<string, ItemChange>(StringComparer.OrdinalIgnoreCase);

            public FileLoader(
                string rootFolder,
                SyncFolder folder,
                VolumeSnapshotManager volumeSnapshotManager,
                SQLiteConnection connection,
                Action<SQLiteException> setCorruptMetadataIfNeeded = null)
            {
                this.rootFolder = rootFolder;
                this.volumeSnapshotManager = volumeSnapshotManager;
                this.connection = connection;
                this.folder = folder;
                this.setCorruptMetadataIfNeeded = setCorruptMetadataIfNeeded;
            }

            /// <summary>
            /// Runs GetItemAsync to completion on the calling thread; a SQLiteException also marks
            /// the metadata as corrupt before it is rethrown.
            /// </summary>
            public ItemChange GetItem(ItemVersion metadata, FairTokenBucket throttle = null, bool requireChecksum = true)
            {
                try
                {
                    return Async<SyncFolderItem>.Execute(ae => this.GetItemAsync(ae, metadata, throttle, requireChecksum));
                }
                catch (SQLiteException ex)
                {
                    SetCorruptMetadataIfNeeded(ex);
                    throw;
                }
            }
            
            /// <summary>
            /// Starts the same iterator as GetItem without blocking; the result is collected with
            /// EndGetItem.
            /// </summary>
            public IAsyncResult BeginGetItem(
                ItemVersion metadata,
                AsyncCallback callback,
                object state,
                FairTokenBucket throttle = null,
                bool requireChecksum = true)
            {
                return Async<SyncFolderItem>.BeginExecute(ae => this.GetItemAsync(ae, metadata, throttle, requireChecksum), callback, state);
            }

            public ItemChange EndGetItem(IAsyncResult result)
            {
                try
                {
                    return Async<SyncFolderItem>.EndExecute(result);
                }
                catch (SQLiteException ex)
                {
                    SetCorruptMetadataIfNeeded(ex);
                    throw;
                }
            }

            /// <summary>
            /// An ItemChangedException passes through unchanged; any other failure is wrapped in
            /// ItemRetrieveFailedException naming the item's path.
            /// </summary>
            public void GetItemContents(ItemChange item, string destinationPath, out Stream stream, FairTokenBucket throttle = null)
            {
                this.ThrowIfDisposed();
                try
                {
                    stream = Async<Stream>.Execute(ae => this.GetItemContentsAsync(ae, item, destinationPath, throttle));
                }
                catch (ItemChangedException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    throw new ItemRetrieveFailedException(string.Format(CultureInfo.InvariantCulture, "Failed to retrieve item '{0}'", item.RelativePath), ex);
                }
            }

            public IAsyncResult BeginGetItemContents(
                ItemChange item,
                string destinationPath,
                AsyncCallback callback,
                object state,
                FairTokenBucket throttle = null)
            {
                this.ThrowIfDisposed();
                return Async<Stream>.BeginExecute(ae => this.GetItemContentsAsync(ae, item, destinationPath, throttle), callback, state);
            }

            /// <summary>
            /// Completes BeginGetItemContents and wraps errors in the same way as GetItemContents,
            /// but without the path.
            /// </summary>
            public void EndGetItemContents(IAsyncResult asyncResult, out Stream stream)
            {
                try
                {
                    stream = Async<Stream>.EndExecute(asyncResult);
                }
                catch (ItemChangedException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    throw new ItemRetrieveFailedException("Failed to retrieve or checksum item", ex);
                }
            }

            /// <summary>
            /// Queues a copy of the item with the checksum and block hashes cleared. Once flushed,
            /// the stored checksum becomes null, so the next GetItem that requires a checksum
            /// computes it again from disk.
            /// </summary>
            public void MarkFileAsChanged(ItemChange file)
            {
                this.ThrowIfDisposed();
               
                Log.InfoFormat("Mark '{0}' changed.", file.RelativePath);

                ItemChange change = new ItemChange(file)
                {
                    Checksum = null,
                    BlockHashes = null
                };
                
                try
                {
                    this.SaveChecksum(change);
                }
                catch (SQLiteException ex)
                {
                    SetCorruptMetadataIfNeeded(ex);
                    throw;
                }
            }

            /// <summary>
            /// Closes only the streams in progress; the loader stays usable because disposed is not
            /// set.
            /// </summary>
            public void Cancel()
            {
                this.CloseStreams();
            }

            public void Dispose()
            {
                // Set first so that calls arriving during or after Dispose fail with
                // ObjectDisposedException.
                this.disposed = true;
                try
                {
                    // Forces out any queued checksums, however few. A non-fatal failure is logged
                    // and flagged rather than thrown, so the streams and connection are still
                    // closed.
                    this.SaveChecksum(null, true);
                }
                catch (Exception ex)
                {
                    if (ExceptionUtil.IsFatal(ex))
                    {
                        throw;
                    }

                    SetCorruptMetadataIfNeeded(ex as SQLiteException);
                    ExceptionLogger.ErrorWithException(Log, ex, "Failed to save checksums on dispose: ");
                }
                this.CloseStreams();
                if (this.connection != null)
                {
                    this.connection.Close();
                }
            }

            internal void SetCorruptMetadataIfNeeded(SQLiteException sqliteEx)
            {
                if (this.setCorruptMetadataIfNeeded != null)
                {
                    this.setCorruptMetadataIfNeeded(sqliteEx);
                }
            }

            private static void InvokeWrappedInExceptionAnnotation(Action action, ItemChange item)
            {
                InvokeWrappedInExceptionAnnotation<object>(() =>
                    {
                        action();
                        return null;
                    }, item);
            }

            /// <summary>
            /// Tags a failing exception with the item's relative path unless another path is
            /// already recorded, in which case it warns and keeps the first. The exception is
            /// rethrown with its original stack.
            /// </summary>
            private static T InvokeWrappedInExceptionAnnotation<T>(Func<T> func, ItemChange item)
            {
                Argument.ThrowIfNull(func, "func");
                Argument.ThrowIfNull(item, "item");
                try
                {
                    return func();
                }
                catch (Exception ex)
                {
                    if (ExceptionUtil.IsFatal(ex))
                    {
                        throw;
                    }

                    if (ex.Data.Contains(GetItemRelativePathKey))
                    {
                        Log.WarnFormat(
                            "Unexpected: '{0}' with value '{1}' is set on exception {2}",
                            GetItemRelativePathKey, ex.Data[GetItemRelativePathKey], ex.GetType());
                    }
                    else
                    {
                        ex.Data[GetItemRelativePathKey] = item.RelativePath;
                    }

                    throw;
                }
            }

            /// <summary>
            /// The set is copied under the lock and the streams are closed outside it. Each
            /// reader's finally block takes the same lock to remove its own stream.
            /// </summary>
            private void CloseStreams()
            {
                List<Stream> streams;
                lock (this.streamsInProgress)
                {
                    streams = new List<Stream>(this.streamsInProgress);
                }

                foreach (var s in streams)
                {
                    s.Close();
                }
            }

            private SQLiteConnection GetConnectionClone()
            {
                return (SQLiteConnection)this.connection.Clone();
            }

            /// <summary>
            /// This is an iterator-driven async method: each yield return hands an IAsyncResult to
            /// the Async driver, which resumes the method when that operation completes. It returns
            /// a copy result of null when a destination is given, otherwise the open stream.
            /// </summary>
            private IEnumerator<IAsyncResult> GetItemContentsAsync(Async<Stream> outer, ItemChange item, string destinationPath, FairTokenBucket throttle)
            {
                // These cases produce no stream; the result is null.
                if (item.IsSubFolder || item.IsTombstone || item.Size == 0)
                {
                    // Can't open streams for sub-folders or tombstones or empty files
                    outer.Return = null;
                    yield break;
                }

                // Validate the file change before opening the stream to check if the file was actually the same as the change detected
                var localPath = Path.Combine(this.rootFolder, FilePath.ToLocalPath(item.RelativePath));

                if (!File.Exists(localPath))
                {
                    throw new ItemChangedException(string.Format(CultureInfo.InvariantCulture, "File '{0}' is missing", localPath));
                }

                Stream sourceStream = null;
                try
                {
                    // Use a larger buffer for larger files to ensure that we get maximum IO throughput and reduce seeks on the source disk
                    // Note that anything larger than 128k has been tested to NOT get better performance, but also no worse performance
                    var bufferSize = item.Size >= LargeFileToChecksumThreshold ? 1024 * 1024 : (int)Math.Min(128 * 1024, Math.Max(8, item.Size));
                    sourceStream = this.volumeSnapshotManager.GetReadStream(localPath, bufferSize);
                    var info = this.volumeSnapshotManager.GetFileInfo(localPath);
                    // The file must still have the detected length and last-write time; a missing
                    // time also counts as changed, so stale detection data is never sent.
                    if (sourceStream.Length != item.Size || (!item.ModifiedTimeUtc.HasValue || info.LastWriteTimeUtc != item.ModifiedTimeUtc.Value))
                    {
                        Log.InfoFormat(
                            "File has changed. file.Length = {0}, file.LastWriteTimeUtc = {1}, item.Size = {2}, item.ModifiedTimeUtc = {3}",
                            info.Length,
                            info.LastWriteTimeUtc,
                            item.Size,
                            item.ModifiedTimeUtc);
                        throw new ItemChangedException(string.Format(CultureInfo.InvariantCulture, "File '{0}' has changed since last change detected", item.RelativePath));
                    }

                    if (!string.IsNullOrEmpty(destinationPath))
                    {
                        using (var localCopyStream = File.Open(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            // there is no need for async write, it is not concurrent with another async write
                            // read is async because sometimes a long seek is necessary before reading
                            if (item.Size > 0)
                            {
                                try
                                {
                                    lock (this.streamsInProgress)
                                    {
                                        // Registered so that Cancel can close the source in the
                                        // middle of a copy.
                                        this.streamsInProgress.Add(sourceStream);
                                    }

                                    // closeStream is false, so the throttled wrapper leaves the
                                    // source open; the outer finally closes it.
                                    using (var localStream = ThrottledStream.FromThrottle(sourceStream, throttle, closeStream: false))
                                    {
                                        yield return Async<long>.BeginExecute(ae => localStream.CopyToAsync(ae, localCopyStream), outer);
                                        Async<long>.EndExecute(outer.DequeueAsyncResult());
                                    }
                                }
                                finally
                                {
                                    lock (this.streamsInProgress)
                                    {
                                        this.streamsInProgress.Remove(sourceStream);
                                    }
                                }
                            }
                        }

                        // Copying to a file returns no stream.
                        outer.Return = null;
                    }
                    else
                    {
                        outer.Return = sourceStream;
                        // Ownership passes to the caller, so clearing the local keeps the finally
                        // block from closing the returned stream.
                        sourceStream = null;
                    }
                }
                finally
                {
                    if (sourceStream != null)
                    {
                        sourceStream.Close();
                    }
                }
            }

            /// <summary>
            /// Reads the stream once. The block-hash reader writes everything it reads through a
            /// SHA-1 hashing stream into a null sink, so the whole-file checksum and the block
            /// hashes come from the same pass.
            /// </summary>
            private IEnumerator<IAsyncResult> ComputeFileChecksumsAsync(Async outer, Stream sourceStream, ItemChange item)
            {
                // Hint for Async tests
                if (this.ComputeFileChecksumsAsyncFaultInjector != null)
                {
                    this.ComputeFileChecksumsAsyncFaultInjector();
                }

                if (LargeFileToChecksumThreshold < item.Size)
                {
                    Log.InfoFormat("Calculating checksums for '{0}': {1}", item.RelativePath, Util.GetSizeString(item.Size));
                }
                else if (Log.IsDebugEnabled)
                {
                    Log.DebugFormat("Calculating checksums for '{0}': {1}", item.RelativePath, Util.GetSizeString(item.Size));
                }

                Stopwatch watch = new Stopwatch();
                using (new StopwatchRunner(watch))
                using (HashAlgorithm sha1 = CryptoUtil.CreateSHA1(item.Size))
                {
                    using (AsyncNullStream asyncNullStream = new AsyncNullStream())
                    using (Stream hashStream = new HashStream(asyncNullStream, sha1, CryptoStreamMode.Write))
                    {
                        // compute checksum
                        // compute block hashes
                        yield return
                            BlockHash.BeginComputeBlockValidationHashes(sourceStream, hashStream, item.Size, 0L, outer.Callback, null);
                        try
                        {
                            item.BlockHashes = BlockHash.EndComputeBlockValidationHashes(outer.DequeueAsyncResult());
                        }
                        catch (ObjectDisposedException)
                        {
                            throw new OperationCanceledException();
                        }
                    }

                    // The whole-file hash is read only after the hashing stream's using block has
                    // ended.
                    item.Checksum = sha1.Hash;
                }

                if (LargeFileToChecksumThreshold < item.Size)
                {
                    Log.InfoFormat("Checksums for '{0}' ({1}) computed in {2} ms ({3:F4} Mbps).", item.RelativePath, Util.GetSizeString(item.Size), watch.ElapsedMilliseconds, Util.ToMegaBitsPerSecond(watch.ElapsedMilliseconds, item.Size));
                }
                else if (Log.IsDebugEnabled)
                {
                    Log.DebugFormat("Checksums for '{0}' ({1}) computed in {2} ms ({3:F4} Mbps).", item.RelativePath, Util.GetSizeString(item.Size), watch.ElapsedMilliseconds, Util.ToMegaBitsPerSecond(watch.ElapsedMilliseconds, item.Size));
                }
            }

            /// <summary>
            /// Loads the committed row for this exact id and version and fails with
            /// ItemChangedException if there is none. When a checksum is required and a non-empty
            /// file has no checksum or block hashes, it hashes the file, updates the size and
            /// queues the values to be saved.
            /// </summary>
            private IEnumerator<IAsyncResult> GetItemAsync(Async<SyncFolderItem> outer, ItemVersion metadata, FairTokenBucket throttle, bool requireChecksum)
            {
                const string ItemChangedMessage = "Item {0} is missing or has changed";

                SyncFolderItem localItem;
                using (var conn = this.GetConnectionClone())
                using (var cmd = LocalProvider.CreateGetCommittedFolderItemByMetadata(conn))
                {
                    localItem = LocalProvider.GetCommittedFolderItemByMetadata(cmd, metadata, this.folder.SyncSummary);
                }

                if (localItem == null || localItem.ChangeVersion != metadata.ChangeVersion)
                {
                    throw new ItemChangedException(
                        string.Format(CultureInfo.InvariantCulture, ItemChangedMessage, metadata.Id));
                }

                if (requireChecksum
                    && !localItem.IsTombstone
                    && !localItem.IsSubFolder
                    && localItem.Size > 0
                    && (localItem.Checksum == null || localItem.BlockHashes == null || localItem.BlockHashes.Count == 0))
                {
                    string localPath = Path.Combine(this.rootFolder, FilePath.ToLocalPath(localItem.RelativePath));
                    if (!File.Exists(localPath))
                    {
                        throw new ItemChangedException(
                            string.Format(CultureInfo.InvariantCulture, "File '{0}' is missing", localPath));
                    }

                    // Use a larger buffer for larger files to ensure that we get
                    // maximum IO throughput and reduce seeks on the source disk.
                    // Note that anything larger than 128k has been tested to not
                    // get better performance, but also no worse performance
                    var bufferSize = localItem.Size >= LargeFileToChecksumThreshold
                            ? 1024 * 1024
                            : (int)Math.Min(128 * 1024, Math.Max(8, localItem.Size));
                    // Opening the file is wrapped so that a failure carries the item's relative
                    // path in its exception Data.
                    var localStream =
                        ThrottledStream.FromThrottle(
                            InvokeWrappedInExceptionAnnotation(
                                () => this.volumeSnapshotManager.GetReadStream(localPath, bufferSize),
                                localItem),
                            throttle,
                            closeStream: true);
                    try
                    {
                        lock (this.streamsInProgress)
                        {
                            this.streamsInProgress.Add(localStream);
                        }

                        // The size is taken from the stream actually opened, so the checksum and
                        // the stored size describe the same bytes.
                        localItem.Size = localStream.Length;
                        yield return InvokeWrappedInExceptionAnnotation(
                            () => Async.BeginExecute(ae => this.ComputeFileChecksumsAsync(ae, localStream, localItem), outer),
                            localItem);
                        InvokeWrappedInExceptionAnnotation(
                            () => Async.EndExecute(outer.DequeueAsyncResult()),
                            localItem);
                    }
                    finally
                    {
                        lock (this.streamsInProgress)
                        {
                            this.streamsInProgress.Remove(localStream);
                        }

                        // The throttled stream was created with closeStream true, so disposing it
                        // also closes the underlying file stream.
                        localStream.Dispose();
                    }

                    // Queued for saving rather than written at once; the write happens in a batch
                    // or at Dispose.
                    this.SaveChecksum(localItem);
                }

                outer.Return = localItem;
            }

            /// <summary>
            /// Adds the item under the lock and, when the batch is full or a save is forced, takes
            /// every queued item out under the same lock. The database writes then run outside the
            /// lock in one transaction. A forced save with an empty queue writes nothing.
            /// </summary>
            private void SaveChecksum(ItemChange item, bool forceSave = false)
            {
                List<ItemChange> items = null;

                lock (this.itemsWithChecksumsToSave)
                {
                    if (item != null)
                    {
                        this.itemsWithChecksumsToSave[item.RelativePath] = item;
                    }

                    // For example, the 201st distinct path triggers a write of all 201 items,
                    // while forceSave flushes any non-zero count.
                    if ((forceSave && this.itemsWithChecksumsToSave.Count > 0)
                        || this.itemsWithChecksumsToSave.Count > ItemChecksumBatchSize)
                    {
                        // we are batching checksum save operations for a reason
                        // do not optimize, write per item
                        items = new List<ItemChange>(this.itemsWithChecksumsToSave.Values);
                        this.itemsWithChecksumsToSave.Clear();
                    }
                }

                if (items != null)
                {
                    Log.InfoFormat("Saving {0} checksums", items.Count);

                    using (var conn = this.GetConnectionClone())
                    using (var txn = conn.BeginTransaction())
                    using (var cmd = LocalProvider.CreateSaveCommittedChecksums(conn))
                    {
                        foreach (var i in items)
                        {
                            LocalProvider.SaveCommittedChecksums(cmd, i);
                        }

                        // All queued checksums are committed together, or none are if a statement
                        // throws.
                        txn.Commit();
                    }

                    Log.InfoFormat("Saved {0} checksums", items.Count);
                }
            }

            private void ThrowIfDisposed()
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException(this.GetType().FullName);
                }
            }
        }
    }
}
