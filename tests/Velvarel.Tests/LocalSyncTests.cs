/*
 * Tests the local sync provider on a temporary folder. Open creates and initializes a
 * LocalProvider on the folder, Detect records the disk's state as folder items with change
 * versions, and Item reads one committed item back by path. The conflict tests detect a local
 * edit, apply a one-change batch from a new remote replica through ApplyChangeBatch, and check the
 * folder's contents and the conflict count under each policy. A stub loader supplies the remote
 * item and its bytes. The legacy tests build old metadata databases by hand with SQLite and check
 * what opening the folder makes of them.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Velvarel.Core;
using Velvarel.Core.Json;
using Velvarel.Core.Synchronization;
using Velvarel.Node;
using Velvarel.Node.Sync;
using Xunit;

namespace Velvarel.Tests
{
    public class LocalSyncTests : IDisposable
    {
        /// <summary>
        /// The constructor creates this folder and Dispose deletes it with everything in it, the
        /// provider's metadata included.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "velvarel-sync-" + Guid.NewGuid().ToString("N"));

        public LocalSyncTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        [Fact]
        public void DetectorFindsCreatedFiles()
        {
            File.WriteAllText(Path.Combine(root, "a.txt"), "one");
            Directory.CreateDirectory(Path.Combine(root, "sub"));

            using (var provider = Open())
            {
                Detect(provider);
                var file = Item(provider, "a.txt");
                // "one" is 3 bytes, and a new file is recorded as a live item.
                Assert.Equal(3, file.Size);
                Assert.False(file.IsTombstone);
                Assert.True(Item(provider, "sub").IsSubFolder);
                // The provider's own metadata folder, .velvarel, is not recorded as an item.
                Assert.Null(Item(provider, ".velvarel"));
            }
        }

        [Fact]
        public void DetectorFindsChangedFiles()
        {
            var path = Path.Combine(root, "a.txt");
            File.WriteAllText(path, "one");
            using (var provider = Open())
            {
                Detect(provider);
                var before = Item(provider, "a.txt");

                File.WriteAllText(path, "changed");
                Detect(provider);
                var after = Item(provider, "a.txt");

                // "changed" is 7 bytes against 3 before, and re-detection gives the item a later
                // change tick.
                Assert.Equal(7, after.Size);
                Assert.True(after.ChangeVersion.Tick > before.ChangeVersion.Tick);
            }
        }

        [Fact]
        public void DetectorFindsRenamedFiles()
        {
            File.WriteAllText(Path.Combine(root, "a.txt"), "one");
            using (var provider = Open())
            {
                Detect(provider);
                File.Move(Path.Combine(root, "a.txt"), Path.Combine(root, "b.txt"));
                Detect(provider);

                // A rename shows up as a tombstone at the old path and a live item at the new one.
                Assert.True(Item(provider, "a.txt").IsTombstone);
                Assert.False(Item(provider, "b.txt").IsTombstone);
            }
        }

        [Fact]
        public void DetectorFindsDeletedFiles()
        {
            File.WriteAllText(Path.Combine(root, "a.txt"), "one");
            using (var provider = Open())
            {
                Detect(provider);
                File.Delete(Path.Combine(root, "a.txt"));
                Detect(provider);

                Assert.True(Item(provider, "a.txt").IsTombstone);
            }
        }

        [Fact]
        public void LegacySyncFolderIsMigrated()
        {
            File.WriteAllText(Path.Combine(root, "a.txt"), "one");
            // A .sync folder holding the old metadata layout: the Folder row has tick 7, a.txt is
            // at tick 3 with size 3 and its real modified time, and gone.txt is a tombstone at
            // tick 5.
            var legacy = Path.Combine(root, ".sync");
            Directory.CreateDirectory(legacy);
            var modified = new DateTime(2015, 3, 1, 12, 0, 0, DateTimeKind.Utc);
            // The file's write time is set to the value stored for it, so the migrated state
            // matches the disk.
            File.SetLastWriteTimeUtc(Path.Combine(root, "a.txt"), modified);
            using (var conn = new SQLiteConnection(SQLiteUtil.GetConnectionString(Path.Combine(legacy, "metadata"))))
            {
                conn.Open();
                SQLiteUtil.ExecuteNonQuery(conn, @"
                    CREATE TABLE Folder (FolderId BLOB, Tick INTEGER, CreationTime DATETIME, LastUpdateTime DATETIME);
                    CREATE TABLE FolderItem (Tick INTEGER, Path TEXT, Size INTEGER, SubFolder BOOLEAN, Tombstone BOOLEAN, ModifiedTime DATETIME, Checksum BLOB);
                    CREATE TABLE FolderItemBlockHashes (Tick INTEGER, BlockHashes BLOB);
                    INSERT INTO Folder VALUES (@FolderId, 7, NULL, NULL);
                    INSERT INTO FolderItem VALUES (3, 'a.txt', 3, 0, 0, @Modified, NULL);
                    INSERT INTO FolderItem VALUES (5, 'gone.txt', NULL, 0, 1, NULL, NULL);",
                    new { FolderId = new byte[20], Modified = modified });
            }

            using (var provider = Open())
            {
                var item = Item(provider, "a.txt");
                Assert.Equal(3, item.Size);
                // The legacy tick 3 becomes version (0, 3), that is replica key 0 with tick 3.
                Assert.Equal(new VersionElement(0, 3), item.ChangeVersion);
                Assert.Equal(modified, item.ModifiedTimeUtc);
                // The legacy tombstone is not carried over, and the legacy folder is removed after
                // migration.
                Assert.Null(Item(provider, "gone.txt"));
                Assert.False(Directory.Exists(legacy));

                // the migrated state is known: an unchanged file is not detected again
                Detect(provider);
                Assert.Equal(new VersionElement(0, 3), Item(provider, "a.txt").ChangeVersion);
            }
        }

        [Fact]
        public void LegacyTestBuildStateIsWiped()
        {
            File.WriteAllText(Path.Combine(root, "a.txt"), "one");
            var metadata = Path.Combine(root, ".velvarel");
            Directory.CreateDirectory(metadata);
            using (var conn = new SQLiteConnection(SQLiteUtil.GetConnectionString(Path.Combine(metadata, "metadata"))))
            {
                conn.Open();
                // State as left by a 1.1 test build: only a schema version table holding (1, 1).
                SQLiteUtil.ExecuteNonQuery(conn, @"
                    CREATE TABLE SchemaVersion (MajorVersion INTEGER NOT NULL, MinorVersion INTEGER NOT NULL);
                    INSERT INTO SchemaVersion VALUES (1, 1);", null);
            }

            // Open runs on a task with a 30-second limit, so a hang fails the test instead of
            // blocking the run.
            var open = Task.Run(() => Open());
            Assert.True(open.Wait(TimeSpan.FromSeconds(30)), "opening a 1.1 test build's state never ends");
            using (var provider = open.Result)
            {
                Detect(provider);
                // After the old state is replaced, detection records a.txt afresh with its real
                // size.
                Assert.Equal(3, Item(provider, "a.txt").Size);
            }
        }

        [Fact]
        public void ConflictRenamesTheLocalFileUnderRenameTargetFiles()
        {
            // Under RenameTargetFiles a.txt takes the remote content, the local content survives
            // in another file, and no conflict event is raised.
            var conflicts = ApplyConflictingChange(ConflictResolutionPolicy.RenameTargetFiles, "remote");
            Assert.Equal("remote", File.ReadAllText(Path.Combine(root, "a.txt")));
            Assert.Equal(new[] { "local", "remote" }, Contents());
            Assert.Equal(0, conflicts);
        }

        [Fact]
        public void ConflictKeepsTheLocalFileUnderRenameSourceFiles()
        {
            // Under RenameSourceFiles a.txt keeps the local content and the remote content lands
            // in another file.
            ApplyConflictingChange(ConflictResolutionPolicy.RenameSourceFiles, "remote");
            Assert.Equal("local", File.ReadAllText(Path.Combine(root, "a.txt")));
            Assert.Equal(new[] { "local", "remote" }, Contents());
        }

        [Fact]
        public void ConflictOverwritesTheLocalFileUnderOverwrite()
        {
            ApplyConflictingChange(ConflictResolutionPolicy.Overwrite, "remote");
            // Overwrite leaves only the remote content in the folder.
            Assert.Equal(new[] { "remote" }, Contents());
        }

        [Fact]
        public void ConflictIsReportedWithoutPolicy()
        {
            // With no policy the conflict is reported once and the local file stays as it was.
            var conflicts = ApplyConflictingChange(ConflictResolutionPolicy.None, "remote");
            Assert.Equal(1, conflicts);
            Assert.Equal(new[] { "local" }, Contents());
        }

        [Fact]
        public void SameContentOnBothSidesIsNoConflict()
        {
            // The remote checksum equals the local file's, so even with no policy there is no
            // conflict and no new file.
            var conflicts = ApplyConflictingChange(ConflictResolutionPolicy.None, "local");
            Assert.Equal(0, conflicts);
            Assert.Equal(new[] { "local" }, Contents());
        }

        [Fact]
        public void ADownloadedFileIsNotDetectedAgain()
        {
            // the remote time has 100 ns digits a file system may not keep
            ApplyConflictingChange(ConflictResolutionPolicy.None, "remote", false);
            // With no local file, a.txt arrives as a plain create; reopening and detecting again
            // must keep the change version the download set.
            using (var provider = Open())
            {
                var applied = Item(provider, "a.txt").ChangeVersion;
                Detect(provider);
                Assert.Equal(applied, Item(provider, "a.txt").ChangeVersion);
            }
        }

        [Fact]
        public void ARemoteDeleteKeepsAFileChangedSinceDetection()
        {
            var path = Path.Combine(root, "a.txt");
            File.WriteAllText(path, "one");
            using (var provider = Open())
            {
                Detect(provider);
                var item = Item(provider, "a.txt");
                File.WriteAllText(path, "changed");
                // The file now differs from its detected state in size and in modified time,
                // pushed a second ahead so the change shows even where times are kept coarsely.
                File.SetLastWriteTimeUtc(path, item.ModifiedTimeUtc.Value.AddSeconds(1));

                // a remote replica that saw the detected version deleted it
                var tombstone = new ItemChange(item) { IsTombstone = true, ChangeVersion = new VersionElement(1, 5) };
                // Knowledge covers replica 0 up to the detected tick and replica 1 up to 5, which
                // leaves out the edit made after detection.
                var batch = Batch(provider, tombstone, ReplicaId.NewId(), new JObject { { "0", item.ChangeVersion.Tick }, { "1", 5 } });
                provider.ApplyChangeBatch(batch, ConflictResolutionPolicy.RenameTargetFiles, new RemoteLoader(tombstone, new byte[0]), new CountingEvents(), new NoCancel());
            }

            // Checked on the file itself after the provider has been disposed.
            Assert.Equal("changed", File.ReadAllText(path));
        }

        // a.txt changed here ("local") and on a remote replica that had not seen this change
        private int ApplyConflictingChange(ConflictResolutionPolicy policy, string remoteContent, bool localChange = true)
        {
            if (localChange)
            {
                File.WriteAllText(Path.Combine(root, "a.txt"), "local");
            }

            var events = new CountingEvents();
            using (var provider = Open())
            {
                Detect(provider);
                var remote = ReplicaId.NewId();
                var bytes = Encoding.UTF8.GetBytes(remoteContent);
                var change = new ItemChange(1, remote, 5, "a.txt")
                {
                    ChangeVersion = new VersionElement(1, 5),
                    CreationVersion = new VersionElement(1, 5),
                    Size = bytes.Length,
                    Checksum = SHA1.Create().ComputeHash(bytes),
                    ModifiedTimeUtc = new DateTime(636000000000000007, DateTimeKind.Utc)
                };
                var batch = Batch(provider, change, remote, new JObject { { "1", 5 } });
                provider.ApplyChangeBatch(batch, policy, new RemoteLoader(change, bytes), events, new NoCancel());
            }

            return events.Conflicts;
        }

        // a batch of one change from the remote replica (key 1), with the local replica's summary and these ticks known
        private static ChangeBatchOrdered Batch(LocalProvider provider, ItemChange change, ReplicaId remote, JObject ticks)
        {
            var summary = JObject.Parse(JsonUtil.Serialize(provider.GetSyncParameters().Summary));
            summary["replicas"]["1"] = JToken.Parse(JsonUtil.Serialize(remote));
            summary["ranges"] = new JObject { { ItemId.MinValue.ToString(), ticks } };
            var batchSummary = JsonUtil.Deserialize<SyncSummary>(summary.ToString());
            var batch = new ChangeBatchOrdered { BatchSummary = batchSummary, IsLastBatch = true, EndingId = ItemId.MaxValue };
            batch.Changes.Add(new ItemVersion(change.Id, change.ChangeVersion) { ItemSummary = batchSummary });
            return batch;
        }

        private string[] Contents()
        {
            // Only top-level files are read, so the metadata folder is ignored, and the contents
            // are sorted so results do not depend on the names given to renamed copies.
            return Directory.GetFiles(root).Select(File.ReadAllText).OrderBy(c => c).ToArray();
        }

        private class CountingEvents : SyncEvents
        {
            public int Conflicts;

            /// <summary>
            /// Counts OnItemConflicting calls only; every other event keeps the base behaviour.
            /// </summary>
            public override void OnItemConflicting(ItemConflictingEventArgs args)
            {
                Conflicts++;
            }
        }

        private class NoCancel : ISyncCancel
        {
            /// <summary>
            /// Throws with the reason, so any cancellation fails the test instead of ending the
            /// sync quietly.
            /// </summary>
            public void Cancel(SyncTerminationReason reason, Action progressAction = null)
            {
                throw new InvalidOperationException("cancelled: " + reason);
            }
        }

        // the remote side of a batch: one item and its bytes
        private class RemoteLoader : IFileLoader
        {
            private readonly ItemChange item;
            private readonly byte[] content;

            public RemoteLoader(ItemChange item, byte[] content)
            {
                this.item = item;
                this.content = content;
            }

            public ItemChange GetItem(ItemVersion metadata, FairTokenBucket throttle = null, bool requireChecksum = true)
            {
                // Every Get returns new ItemChange(item), built from the one item given, whatever
                // metadata is asked for.
                return new ItemChange(item);
            }

            public IAsyncResult BeginGetItem(ItemVersion metadata, AsyncCallback callback, object state, FairTokenBucket throttle = null, bool requireChecksum = true)
            {
                return Complete(Task.FromResult(0), callback);
            }

            public ItemChange EndGetItem(IAsyncResult result)
            {
                return new ItemChange(item);
            }

            public void GetItemContents(ItemChange change, string destinationPath, out Stream stream, FairTokenBucket throttle = null)
            {
                // Writes the bytes straight to the destination path the provider chose; no stream
                // is handed back.
                File.WriteAllBytes(destinationPath, content);
                stream = null;
            }

            public IAsyncResult BeginGetItemContents(ItemChange change, string destinationPath, AsyncCallback callback, object state, FairTokenBucket throttle = null)
            {
                // The write runs on the thread pool, and EndGetItemContents waits on that same
                // task, so a failed write surfaces there.
                return Complete(Task.Run(() => File.WriteAllBytes(destinationPath, content)), callback);
            }

            public void EndGetItemContents(IAsyncResult result, out Stream stream)
            {
                ((Task)result).Wait();
                stream = null;
            }

            public void MarkFileAsChanged(ItemChange file)
            {
            }

            public void Cancel()
            {
            }

            public void Dispose()
            {
            }

            private static IAsyncResult Complete(Task task, AsyncCallback callback)
            {
                task.ContinueWith(t => callback(t));
                return task;
            }
        }

        /// <summary>
        /// Each call opens a new provider on the same folder; state kept in its metadata lasts
        /// between opens, which ADownloadedFileIsNotDetectedAgain depends on.
        /// </summary>
        private LocalProvider Open()
        {
            var provider = new LocalProvider(root, "test");
            provider.Initialize();
            return provider;
        }

        private void Detect(LocalProvider provider)
        {
            // The detector works on its own cloned connection and is disposed after one pass.
            using (var detector = new LocalProviderChangeDetector(provider.GetConnectionClone(), root, new ExclusionSet(root), null))
            {
                detector.DetectChanges();
            }
        }

        private static SyncFolderItem Item(LocalProvider provider, string path)
        {
            using (var conn = provider.GetConnectionClone())
            using (var cmd = LocalProvider.CreateGetCommittedFolderItemByPathCommand(conn))
            {
                // Returns null when no committed item has the path, which the tests rely on.
                return LocalProvider.GetCommittedFolderItemByPath(cmd, path, LocalProvider.GetFolder(conn).SyncSummary);
            }
        }
    }
}
