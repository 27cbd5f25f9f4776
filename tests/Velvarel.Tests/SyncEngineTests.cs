/*
 * Drives SyncEngine between a LocalProvider over a temporary directory and a CloudProvider whose
 * ICloudControlClient is a RealProxy. The proxy keeps one folder's items, keyed by relative path,
 * and its sync summary in memory. Begin calls run Answer on a pool task and End calls read that
 * task back, handing a failure to the caller as its inner exception. The tests cover upload of new
 * and deleted folders, a conflict with another node's item, a folder download, a file whose block
 * has no fragment source, and paged search.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading.Tasks;
using Velvarel.Control.Client;
using Velvarel.Control.Client.Model;
using Velvarel.Core.Serialization;
using Velvarel.Core.Synchronization;
using Velvarel.Node.Sync;
using Xunit;

namespace Velvarel.Tests
{
    public class SyncEngineTests : IDisposable
    {
        /// <summary>
        /// The only folder id: RetrieveFolder always answers with it, and the CloudProvider is
        /// bound to it.
        /// </summary>
        private const ulong FolderId = 7;

        private readonly string root = Path.Combine(Path.GetTempPath(), "sync-" + Guid.NewGuid().ToString("N"));
        private readonly FakeCloud cloud = new FakeCloud();
        private readonly VelvarelClient client;
        private readonly LocalProvider local;
        private readonly SyncEngine engine;

        public SyncEngineTests()
        {
            Directory.CreateDirectory(root);
            client = new VelvarelClient(cloud.Client, new VelvarelClientSettings { CachePath = Path.Combine(root, ".cache") });
            local = new LocalProvider(root, "tester", false, new ExclusionSet(root));
            engine = new SyncEngine(local, new CloudProvider(client, FolderId), ConflictResolutionPolicy.RenameTargetFiles);
        }

        public void Dispose()
        {
            local.Dispose();
            Directory.Delete(root, true);
        }

        // Cloud control keeping one sync folder in memory, answering the sync calls the cloud provider makes and searches.
        private sealed class FakeCloud : RealProxy
        {
            /// <summary>
            /// The union of every summary applied to the folder. GetChanges projects from it, and
            /// the tests add another node's versions to it directly.
            /// </summary>
            public readonly SyncSummary Knowledge = new SyncSummary();
            public readonly Dictionary<string, ItemMetadata> Items = new Dictionary<string, ItemMetadata>();

            public FakeCloud() : base(typeof(ICloudControlClient))
            {
            }

            public ICloudControlClient Client { get { return (ICloudControlClient)GetTransparentProxy(); } }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                object result = null;
                if (call.MethodName.StartsWith("Begin", StringComparison.Ordinal))
                {
                    var args = call.Args;
                    // Stripping the five-letter "Begin" prefix gives the name Answer switches on.
                    // Answer returns object, so the task is a Task<object>, which the End branch
                    // casts back.
                    var task = Task.Run(() => Answer(call.MethodName.Substring(5), args));
                    // By the Begin/End convention the callback is the second-to-last argument and
                    // the state object the last.
                    var callback = (AsyncCallback)args[args.Length - 2];
                    if (callback != null)
                    {
                        task.ContinueWith(t => callback(t));
                    }

                    result = task;
                }
                else if (call.MethodName.StartsWith("End", StringComparison.Ordinal))
                {
                    try
                    {
                        result = ((Task<object>)call.Args[0]).Result;
                    }
                    catch (AggregateException e)
                    {
                        // Returning the inner exception makes the proxy throw it to the End
                        // caller, so the caller sees, for example, InvalidOperationException
                        // rather than AggregateException.
                        return new ReturnMessage(e.InnerException, call);
                    }
                }

                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }

            private object Answer(string name, object[] args)
            {
                // Serialises answers coming from several pool threads. AddOtherNodesItem locks the
                // same object before it edits the state.
                lock (this)
                {
                    switch (name)
                    {
                        case "RetrieveFolder":
                            return new Folder { Id = FolderId };
                        case "GetSyncParameters":
                            // The round trip gives the caller a separate copy, so changes on the
                            // client side cannot alter Knowledge.
                            return new SyncParameters { Summary = RoundTrip(Knowledge) };
                        case "GetChanges":
                            var from = ((GetChangesParameters)args[1]).StartingId;
                            var known = RoundTrip(((GetChangesParameters)args[1]).TargetSummary);
                            // Every answer is one final batch running from the requested start to
                            // ItemId.MaxValue. It holds the items at or after the start whose
                            // change version the target summary lacks, in ItemId order. After a
                            // completed upload, the target already knows every version, so the
                            // batch is empty.
                            var batch = new ChangeBatchOrdered { StartingId = from, EndingId = ItemId.MaxValue, IsLastBatch = true, BatchSummary = Knowledge.Project(from, ItemId.MaxValue) };
                            foreach (var item in Items.Values.Where(i => i.ItemId.CompareTo(from) >= 0 && !known.Contains(i.ItemId, i.ChangeVersion)).OrderBy(i => i.ItemId))
                            {
                                batch.Changes.Add(new ItemVersion(item.ItemId, item.ChangeVersion) { ItemSummary = Knowledge.Project(item.ItemId) });
                            }

                            return new GetChangesResult { Batch = batch };
                        case "ApplyBatchSummary":
                            Knowledge.Union(RoundTrip((SyncSummary)args[1]));
                            return null;
                        case "GetSyncItem":
                            // an unknown item as an empty answer (exceptions do not cross this proxy)
                            return Items.Values.FirstOrDefault(i => i.ItemId == (ItemId)args[1]);
                        case "GetItemMetadata":
                            ItemMetadata atPath;
                            return Items.TryGetValue((string)args[1], out atPath) ? atPath : null;
                        case "CreateSubFolder":
                            return Save((string)args[1], true, false, (ItemSyncInfo)args[2]);
                        case "DeleteSubFolder":
                            // Tombstones do not count as contents. Deleting "a" while "a/b" is
                            // live throws, so children have to be deleted before their parent.
                            if (Items.Values.Any(i => !i.IsTombstone && i.RelativePath.StartsWith((string)args[1] + "/", StringComparison.Ordinal)))
                            {
                                throw new InvalidOperationException("the subfolder is not empty");
                            }

                            return Save((string)args[1], true, true, (ItemSyncInfo)args[3]);
                        case "SearchItems":
                            // Args[3] is a 1-based start index and args[4] the page size.
                            // TotalResults always reports the full item count, whatever the page.
                            var page = Items.Values.Skip((int)args[3] - 1).Take((int)args[4]).ToList();
                            return new GenericRestResponse<IList<ItemMetadata>> { Entry = page, TotalResults = Items.Count };
                        default:
                            throw new NotSupportedException(name);
                    }
                }
            }

            /// <summary>
            /// Folds the item's own summary into Knowledge and overwrites the entry at its path. A
            /// delete replaces the live entry with a tombstone under the same key.
            /// </summary>
            private ItemMetadata Save(string path, bool subfolder, bool tombstone, ItemSyncInfo info)
            {
                Knowledge.Union(RoundTrip(info.Summary));
                return Items[path] = new ItemMetadata
                {
                    RelativePath = path, IsSubFolder = subfolder, IsTombstone = tombstone, ItemId = info.ItemId,
                    CreationVersion = info.CreationVersion, ChangeVersion = info.ChangeVersion
                };
            }

            // What the summary looks like after the trip to cloud control and back.
            private static SyncSummary RoundTrip(SyncSummary summary)
            {
                // The summary is written with ModelSerializer to memory and read into a new
                // SyncSummary, so the result shares no state with the argument.
                var serializer = new ModelSerializer();
                using (var stream = new MemoryStream())
                {
                    serializer.Serialize(stream, summary);
                    stream.Position = 0;
                    var copy = new SyncSummary();
                    serializer.Deserialize(stream, copy);
                    return copy;
                }
            }
        }

        [Fact]
        public void LocalFoldersGoUpAndTheirDeletesFollow()
        {
            Directory.CreateDirectory(Path.Combine(root, "a", "b"));
            var applied = new List<string>();
            engine.ItemApplied += (o, e) => applied.Add(e.Change.RelativePath);

            Assert.Equal(SyncTerminationReason.None, engine.Synchronize(SyncDirection.Both));

            Assert.Equal(new[] { "a", "a/b" }, cloud.Items.Keys.OrderBy(k => k));
            // One ItemApplied event fires per uploaded folder, for "a" and "a/b".
            Assert.Equal(2, applied.Count);

            // a second round has nothing new to send
            Assert.Equal(SyncTerminationReason.None, engine.Synchronize(SyncDirection.Both));
            Assert.Equal(2, applied.Count);

            Directory.Delete(Path.Combine(root, "a", "b"));
            engine.Synchronize(SyncDirection.Upload);

            // Only the emptied child becomes a tombstone, and its parent stays live.
            Assert.True(cloud.Items["a/b"].IsTombstone);
            Assert.False(cloud.Items["a"].IsTombstone);
        }

        [Fact]
        public void ADeletedFolderGoesAfterItsContents()
        {
            Directory.CreateDirectory(Path.Combine(root, "a", "b"));
            engine.Synchronize(SyncDirection.Both);

            Directory.Delete(Path.Combine(root, "a"), true);
            // Both folders vanish together, so the upload must send "a/b" before "a" or
            // DeleteSubFolder would refuse.
            engine.Synchronize(SyncDirection.Upload);

            Assert.True(cloud.Items["a/b"].IsTombstone);
            Assert.True(cloud.Items["a"].IsTombstone);
        }

        [Fact]
        public void ALocalItemOnACloudItemItNeverSawIsAConflict()
        {
            AddOtherNodesItem(false);
            Directory.CreateDirectory(Path.Combine(root, "c"));
            var conflicts = 0;
            engine.ItemConflicting += (o, e) => conflicts++;

            engine.Synchronize(SyncDirection.Upload);

            // The cloud's file "c" is left as a file, and the clash with the local folder is
            // reported once through ItemConflicting.
            Assert.False(cloud.Items["c"].IsSubFolder);
            Assert.Equal(1, conflicts);
        }

        [Fact]
        public void CloudFoldersComeDown()
        {
            AddOtherNodesItem(true);

            Assert.Equal(SyncTerminationReason.None, engine.Synchronize(SyncDirection.Download));

            Assert.True(Directory.Exists(Path.Combine(root, "c")));
        }

        [Fact]
        public void ADownloadWithNoSourceForAnyFragmentStopsWithItsFailure()
        {
            AddOtherNodesItem(false);
            // A single block with an empty fragment dictionary leaves the download with nowhere to
            // fetch data from.
            cloud.Items["c"].Blocks.Add(new FileBlock { BlockId = 9, Size = 1, Format = 2, Fragments = new Dictionary<byte, Fragment>() });
            FileItemEventArgs stopped = null;
            client.FileStopped += (o, e) => stopped = e;

            Assert.ThrowsAny<Exception>(() => client.DownloadFile(new Folder { Id = FolderId }, "c", Path.Combine(root, "c")));
            // The failure is reported both by the exception and through FileStopped.
            Assert.Contains("blocks unavailable", stopped.Failure.Message);
        }

        [Fact]
        public void SearchReturnsEveryMatchNotOnlyTheFirstPage()
        {
            for (int i = 0; i < 150; i++)
            {
                cloud.Items["f" + i] = new ItemMetadata { RelativePath = "f" + i };
            }

            // 150 items cover more than one page, so the count shows the client kept requesting
            // pages until all matches were collected.
            Assert.Equal(150, client.SearchItems(FolderId, "/", null).Count);
        }

        // "c", made by another node
        private void AddOtherNodesItem(bool subfolder)
        {
            // A new replica id makes "c" look made elsewhere. Adding its version 1 to Knowledge
            // lets GetChanges offer the item to this node.
            var otherNode = ReplicaId.NewId();
            lock (cloud)
            {
                cloud.Knowledge.Union(new SyncSummary(otherNode, 1));
                cloud.Items["c"] = new ItemMetadata
                {
                    RelativePath = "c", IsSubFolder = subfolder, Size = subfolder ? (long?)null : 1, ItemId = new ItemId(1, otherNode, 1),
                    CreationVersion = new VersionElement(0, 1), ChangeVersion = new VersionElement(0, 1)
                };
            }
        }
    }
}
