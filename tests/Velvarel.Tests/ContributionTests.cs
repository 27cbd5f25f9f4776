/*
 * Exercises the node's fragment storage against a FragmentFileStore in a fresh temporary
 * directory: the HTTP fragment service, import of arrivals, reconfirmation of stored fragments,
 * block recovery and a bcheck task. Calls to cloud control go through a nested RealProxy that
 * implements ICloudControlClient in memory. It answers confirm requests from a per-fragment
 * instruction table and collects bcheck reports. Helpers place content either straight into its
 * shard or through the arrivals path. A small HTTP sender returns status codes, error ones
 * included, without throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Velvarel.Control.Client;
using Velvarel.Control.Client.Model;
using Velvarel.Control.Client.Pipeline;
using Velvarel.Core;
using Velvarel.Core.Rest;
using Velvarel.Node;
using Velvarel.Storage.Node.Contribution;
using Xunit;

namespace Velvarel.Tests
{
    public class ContributionTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own directory name, and
        /// Dispose removes that directory with everything in it.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "contrib-" + Guid.NewGuid().ToString("N"));
        private readonly FragmentFileStore store;

        public ContributionTests()
        {
            Directory.CreateDirectory(root);
            store = new FragmentFileStore(root);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        // A cloud control stand-in answering confirms with the given instruction per fragment and keeping bcheck reports.
        private sealed class FakeCloud : RealProxy
        {
            /// <summary>
            /// Confirm looks up every requested id here, so an id with no entry makes the confirm
            /// task fault with KeyNotFoundException, which surfaces when the End call reads Result.
            /// </summary>
            public readonly Dictionary<FragmentId, FragmentConfirmResult.ConfirmInstruction> Answers = new Dictionary<FragmentId, FragmentConfirmResult.ConfirmInstruction>();
            public readonly List<BcheckReport> Reports = new List<BcheckReport>();

            public FakeCloud() : base(typeof(ICloudControlClient))
            {
            }

            public ICloudControlClient Client { get { return (ICloudControlClient)GetTransparentProxy(); } }

            /// <summary>
            /// Dispatches on the method name alone. Begin calls return a Task, which serves as the
            /// IAsyncResult, and the matching End call reads that task's Result. Any other method
            /// gets a null return value.
            /// </summary>
            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                object result = null;
                switch (call.MethodName)
                {
                    case "BeginConfirmFragments":
                    case "BeginReconfirmFragments":
                        var ids = (IList<FragmentId>)call.Args[0];
                        // The confirm runs on a pool thread, so the caller's callback fires
                        // asynchronously, as it would for a real network call.
                        result = Complete(Task.Run(() => Confirm(ids)), (AsyncCallback)call.Args[1]);
                        break;
                    case "BeginPutBcheckReport":
                        // The report is recorded before the Begin call returns. The lock is needed
                        // because agent threads add reports while the test thread reads the list.
                        lock (Reports) Reports.Add((BcheckReport)call.Args[0]);
                        result = Complete(Task.FromResult<IList<FragmentConfirmResult>>(null), (AsyncCallback)call.Args[1]);
                        break;
                    case "EndConfirmFragments":
                    case "EndReconfirmFragments":
                        // Blocks until the confirm task finishes. A faulted task rethrows here as
                        // AggregateException.
                        result = ((Task<IList<FragmentConfirmResult>>)call.Args[0]).Result;
                        break;
                }

                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }

            /// <summary>
            /// Hands the task to the callback once it completes, so the callback receives the same
            /// object the caller will later pass to End.
            /// </summary>
            private static Task Complete(Task<IList<FragmentConfirmResult>> task, AsyncCallback callback)
            {
                if (callback != null)
                {
                    task.ContinueWith(t => callback(t));
                }

                return task;
            }

            private IList<FragmentConfirmResult> Confirm(IList<FragmentId> ids)
            {
                var results = new List<FragmentConfirmResult>();
                foreach (var id in ids)
                {
                    // The result copies the request's block and fragment fields but not its hash.
                    results.Add(new FragmentConfirmResult { LegacyBlockId = id.LegacyBlockId, BlockId = id.BlockId, FragmentNumber = id.FragmentNumber, Instruction = Answers[id] });
                }

                return results;
            }
        }

        /// <summary>
        /// The hash is the SHA-1 of the content and the fragment number is fixed at 1, so the same
        /// text and block id give the same name.
        /// </summary>
        private static FragmentId IdOf(byte[] content, ulong blockId)
        {
            using (var sha1 = SHA1.Create())
            {
                return new FragmentId { BlockId = blockId, FragmentNumber = 1, Hash = new HashId(sha1.ComputeHash(content)) };
            }
        }

        private string StoredPath(FragmentId id)
        {
            // A fragment lives in the shard directory the store picks for its primary name, under
            // that same name.
            return Path.Combine(store.GetShardPath(id.PrimaryFragmentName), id.PrimaryFragmentName);
        }

        /// <summary>
        /// Writes directly into the shard and bypasses arrivals, so the fragment starts out as
        /// already stored, which the refresher and bcheck tests rely on.
        /// </summary>
        private FragmentId PutInStore(string text, ulong blockId)
        {
            var content = Encoding.UTF8.GetBytes(text);
            var id = IdOf(content, blockId);
            // File.WriteAllBytes does not create directories, so the shard directory must exist
            // first.
            Directory.CreateDirectory(store.GetShardPath(id.PrimaryFragmentName));
            File.WriteAllBytes(StoredPath(id), content);
            return id;
        }

        private FragmentId PutInArrivals(string text, ulong blockId)
        {
            var content = Encoding.UTF8.GetBytes(text);
            var id = IdOf(content, blockId);
            string temporary;
            // The stream is disposed before NewFragmentArrived is called, so the content is
            // complete in the temporary file when the store is told about it.
            using (var output = store.ArrivalsFileStore.ReceiveNewFragment(id, out temporary))
            {
                output.Write(content, 0, content.Length);
            }

            store.ArrivalsFileStore.NewFragmentArrived(id, temporary);
            return id;
        }

        private static HttpStatusCode Send(string method, string url, byte[] body, out byte[] answer)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.KeepAlive = false;
            // With Expect100Continue off, a POST sends its body at once instead of first waiting
            // for a 100 Continue reply. KeepAlive off gives every request its own connection.
            request.ServicePoint.Expect100Continue = false;
            answer = null;
            if (body != null)
            {
                request.ContentLength = body.Length;
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }

            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var content = new MemoryStream())
                {
                    response.GetResponseStream().CopyTo(content);
                    answer = content.ToArray();
                    return response.StatusCode;
                }
            }
            catch (WebException e) when (e.Response != null)
            {
                using (var response = (HttpWebResponse)e.Response)
                {
                    return response.StatusCode;
                }
            }
        }

        private RestfulServiceHost StartFragmentService()
        {
            // The tests build URLs from LocalPort rather than from the 0 passed here.
            var host = new RestfulServiceHost(0);
            // The name registered here is the first path segment of every fragment URL, as in
            // /Fragment/{primary name}.
            host.Register("Fragment", new FragmentService(store));
            host.Start();
            return host;
        }

        [Fact]
        public void FragmentServiceStoresAndServesFragments()
        {
            var host = StartFragmentService();
            try
            {
                var content = Encoding.UTF8.GetBytes("fragment content");
                var url = "http://127.0.0.1:" + host.LocalPort + "/Fragment/" + IdOf(content, 42).PrimaryFragmentName;
                byte[] answer;

                Assert.Equal(HttpStatusCode.NoContent, Send("POST", url, content, out answer));
                Assert.Equal(HttpStatusCode.OK, Send("GET", url, null, out answer));
                Assert.Equal(content, answer);
                // A second POST of the same fragment is refused with 409 Conflict, and a name that
                // does not parse as a fragment gets 400.
                Assert.Equal(HttpStatusCode.Conflict, Send("POST", url, content, out answer));
                Assert.Equal(HttpStatusCode.BadRequest, Send("GET", "http://127.0.0.1:" + host.LocalPort + "/Fragment/not-a-fragment", null, out answer));
            }
            finally
            {
                host.Stop();
            }
        }

        [Fact]
        public void ImportedArrivalsAreStoredOrDeletedAsConfirmed()
        {
            var cloud = new FakeCloud();
            var kept = PutInArrivals("kept", 1);
            var dropped = PutInArrivals("dropped", 2);
            cloud.Answers[kept] = FragmentConfirmResult.ConfirmInstruction.Store;
            cloud.Answers[dropped] = FragmentConfirmResult.ConfirmInstruction.Delete;

            var confirmer = new FragmentConfirmer(cloud.Client);
            // Both arrivals are confirmed in a single batch, which is why exactly one batch is
            // counted as succeeded.
            var importer = new FragmentImporter(store, confirmer, string.Empty, TimeSpan.Zero, 0);
            importer.ImportNewArrivals();

            Assert.True(File.Exists(StoredPath(kept)));
            Assert.False(store.IsFragmentPresent(dropped));
            // Each instruction the cloud sends back is counted once: one Store and one Delete.
            Assert.Equal(1UL, importer.CurrentStatistics.ConfirmResponses.StoreCount);
            Assert.Equal(1UL, importer.CurrentStatistics.ConfirmResponses.DeleteCount);
            Assert.Equal(1, confirmer.CurrentStatistics.BatchesSucceeded);
        }

        [Fact]
        public void ConfirmIsRetriedWhileCloudControlIsUnavailable()
        {
            var kept = PutInArrivals("kept", 1);
            // Reads the JsonSerializer held in the private jsonSerializer field of a throwaway
            // CloudControlClient and passes that instance to the HTTP server below.
            var json = (JsonSerializer)typeof(RestfulClient).GetField("jsonSerializer", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(new CloudControlClient(new Uri("http://127.0.0.1/"), string.Empty, string.Empty));
            int confirms = 0;
            // cloud control answers the first confirm 503 Service Unavailable
            using (var cloud = new Velvarel.Tests.FakeCloud(json, 503, (context, path, call) => Interlocked.Increment(ref confirms) == 1 ? null
                : new[] { new FragmentConfirmResult { BlockId = kept.BlockId, FragmentNumber = kept.FragmentNumber, Instruction = FragmentConfirmResult.ConfirmInstruction.Store } }))
            {
                var confirmer = new FragmentConfirmer(new CloudControlClient(new Uri(cloud.Url), new Cookie(".VELVAREL", "node", "/", "127.0.0.1")));
                new FragmentImporter(store, confirmer, string.Empty, TimeSpan.Zero, 0).ImportNewArrivals();

                Assert.True(File.Exists(StoredPath(kept)));
                Assert.Equal(1, confirmer.CurrentStatistics.RetryCount);
            }
        }

        [Fact]
        public void RefresherReconfirmsStoredFragments()
        {
            var cloud = new FakeCloud();
            var kept = PutInStore("kept", 1);
            var dropped = PutInStore("dropped", 2);
            // A file in the shard that is not a fragment is expected to be counted once as
            // obsolete during the scan.
            File.WriteAllText(Path.Combine(store.GetShardPath(kept.PrimaryFragmentName), "junk"), "junk");
            cloud.Answers[kept] = FragmentConfirmResult.ConfirmInstruction.Store;
            cloud.Answers[dropped] = FragmentConfirmResult.ConfirmInstruction.Delete;

            using (var refresher = new FragmentRefresher(store, new FragmentConfirmer(cloud.Client), TimeSpan.FromDays(10), TimeSpan.Zero))
            {
                refresher.RefreshAllFragments();
                var stats = refresher.CurrentStatistics;

                Assert.True(File.Exists(StoredPath(kept)));
                Assert.False(File.Exists(StoredPath(dropped)));
                Assert.Equal(1UL, stats.ConfirmResponses.StoreCount);
                Assert.Equal(1UL, stats.ConfirmResponses.DeleteCount);
                Assert.Equal(1, stats.ObsoleteFilesFound);
                Assert.NotNull(stats.CompletedScanDuration);
            }
        }

        [Fact]
        public void RecoveryOfABlockAlreadyInTheCacheGoesOnToGeneration()
        {
            var cloud = new FakeCloud();
            var client = new VelvarelClient(cloud.Client, new VelvarelClientSettings { CachePath = Path.Combine(root, ".cache") });
            var job = new BlockRecoveryJob(cloud.Client, client.UploadFileCache, VelvarelClient.StageManager, () => false, client, new Velvarel.Core.Asynchronous.AsyncResult(null));
            // The 64-byte cache file is written after the job is built but before recovery starts,
            // and it matches the response's block id 9 and size 64. Even with no fragments listed,
            // the job reaches Generating because the block is already cached.
            File.WriteAllBytes(Path.Combine(client.UploadFileCache.CreateChild("9").EnsureStorageRoot(), "00000.9"), new byte[64]);

            job.RecoveryInitSucceeded(new BlockRecoveryResponse { BlockId = 9, Size = 64, Format = 2, Fragments = new Dictionary<byte, Fragment>() });

            Assert.Equal(BlockRecoveryJob.State.Generating, job.CurrentState);
        }

        [Fact]
        public void RecoveryOfABlockWithNoSourceForAnyFragmentCompletesWithItsFailure()
        {
            var cloud = new FakeCloud();
            var client = new VelvarelClient(cloud.Client, new VelvarelClientSettings { CachePath = Path.Combine(root, ".cache") });
            var completion = new Velvarel.Core.Asynchronous.AsyncResult(null);
            var job = new BlockRecoveryJob(cloud.Client, client.UploadFileCache, VelvarelClient.StageManager, () => false, client, completion);

            job.RecoveryInitSucceeded(new BlockRecoveryResponse { BlockId = 9, Size = 64, Format = 2, Fragments = new Dictionary<byte, Fragment>() });

            // The same response without a cached block has no source at all, so the failure is
            // delivered through the completion and rethrown by EndInvoke.
            Assert.Throws<ApplicationException>(() => completion.EndInvoke());
        }

        [Fact]
        public void BcheckTaskFetchesTheFragmentAndReports()
        {
            var cloud = new FakeCloud();
            var id = PutInStore("checked", 3);
            var host = StartFragmentService();
            var agent = new TaskAgent(cloud.Client, host, new NodeSettings { NodeId = OverlayId.Random() }, store);
            try
            {
                // The target endpoint is this test's own fragment service, so the sub-bcheck
                // fetches the fragment PutInStore placed in the shared store.
                var target = new OverlayEndPoint { Id = OverlayId.Random(), EndPoint = new IPEndPoint(IPAddress.Loopback, host.LocalPort) };
                agent.PerformTasks(new[] { NodeTask.CreateSubBcheckTask(target, OverlayId.Random(), id, DateTime.UtcNow) });

                // The report arrives on another thread, so the test polls for up to 100 × 100 ms,
                // about ten seconds.
                for (int i = 0; i < 100 && cloud.Reports.Count == 0; i++)
                {
                    Thread.Sleep(100);
                }

                Assert.Single(cloud.Reports);
                Assert.Equal(BcheckResult.Success, cloud.Reports[0].Result);
                Assert.Equal(target.Id, cloud.Reports[0].TargetNodeId);
                Assert.Equal(1, agent.CurrentStatistics.BcheckTestsSuccessful);
            }
            finally
            {
                // The agent is stopped before the host so no task is left using a stopped service.
                agent.Stop();
                host.Stop();
            }
        }
    }
}
