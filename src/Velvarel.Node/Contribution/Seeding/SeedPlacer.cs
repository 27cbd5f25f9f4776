/*
 * Walks the seed store shard by shard, asks the cloud control service what to do with each seeded
 * block, uploads the local fragments to the nodes it names, and then deletes the local copies that
 * were placed. The outer PlaceBlocksAsync gathers blocks into batches of up to 100 per shard. It
 * hands each batch to the inner PlaceBlocksAsync, which queues one FragmentMoveTask per requested
 * fragment on a bounded, concurrent stage. FragmentMoveEventHandler runs those tasks, taking
 * targets from a queue shared by a response's tasks until one node accepts the fragment, and
 * records each placement in that response's shared BlockUploadResult. After the stage is flushed
 * the result is reported, and a ShardCursor file keeps the shard reached so a later pass resumes
 * there.
 */
namespace Velvarel.Node.Contribution.Seeding
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Net;
    using System.Threading;

    using Velvarel.Control.Client;
    using Velvarel.Control.Client.Model;
    using Velvarel.Core;
    using Velvarel.Core.Asynchronous;
    using Velvarel.Core.FS;
    using Velvarel.Core.IO;
    using Velvarel.Core.Log;
    using Velvarel.Core.Seda;
    using Velvarel.Core.Rest;
    using Velvarel.Storage.Node.Contribution;
    using Velvarel.Node.Storage;
    
    using log4net;

    /// <summary>Responsible for placement of blocks uploaded via ingestion by the local node.</summary>
    public sealed class SeedPlacer : IBackgroundWorker
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SeedPlacer));

        /// <summary>
        /// Name of the cursor file, kept in the seed store's global directory, that persists the
        /// shard the placer last reached.
        /// </summary>
        private const string ShardCursorFile = "disperse.shard.cursor";

        private readonly FragmentFileStore fileStore;

        /// <summary>
        /// Counters owned by the placer itself; the move counters live on the handler and are
        /// merged with these only in CurrentStatistics.
        /// </summary>
        private readonly Statistics stats = new Statistics();

        /// <summary>
        /// A single handler serves every move the stage runs, so its bad-endpoint memory and its
        /// counters span all blocks and all passes of this instance.
        /// </summary>
        private readonly FragmentMoveEventHandler moveHandler;

        private readonly ICloudControlClient cloudClient;

        private ShardCursor cursor;

        private FiniteStage<FragmentMoveTask> moveWorker;

        private bool disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="SeedPlacer" /> class.
        /// </summary>
        /// <param name="cloudClient">The cloud client.</param>
        /// <param name="fileStore">The file store.</param>
        /// <param name="maxPlacementQueueLength">Maximum number of blocks that can be currently performing placement.</param>
        /// <param name="maxPlacementConcurrency">Maximum number of fragment moves that are performed in parallel.</param>
        public SeedPlacer(
            ICloudControlClient cloudClient,
            FragmentFileStore fileStore,
            int maxPlacementQueueLength,
            int maxPlacementConcurrency)
        {
            this.cloudClient = cloudClient;
            this.fileStore = fileStore;

            // MinimumShard is the cursor's fallback value, and AdvanceShard reads that value as a
            // request to start from the store's first shard rather than to resume.
            this.cursor = new ShardCursor(Path.Combine(fileStore.SeedFileStore.GlobalDirectoryName, ShardCursorFile), fileStore.SeedFileStore.MinimumShard);

            this.moveHandler = new FragmentMoveEventHandler(this.fileStore);

            // MaxBatchSize of 1 hands each fragment move to the handler on its own, so up to
            // maxPlacementConcurrency moves run at once. maxPlacementQueueLength bounds how many
            // tasks the stage holds, and the inner loop uses the blocking enqueue, so it waits
            // while the stage is full.
            this.moveWorker = new FiniteStage<FragmentMoveTask>(this.moveHandler, maxPlacementQueueLength)
            {
                MaxBatchSize = 1,
                MaxConcurrency = maxPlacementConcurrency
            };
        }

        /// <summary>
        /// Gets a value indicating whether there are blocks available for placement.
        /// </summary>
        public bool PlacementRequired
        {
            get
            {
                // Placement counts as required whenever the seed store's global directory exists,
                // even if no shard holds a block; PlaceBlocksAsync stops at once when it is
                // missing.
                return Directory.Exists(this.fileStore.SeedFileStore.GlobalDirectoryName);
            }
        }

        /// <summary>
        /// Gets the current values of the placer stats.
        /// </summary>
        public Statistics CurrentStatistics
        {
            get
            {
                // Builds a new instance on each call, combining the placer's own counters with the
                // handler's move counters, so the caller's copy does not change as placement goes
                // on.
                return new Statistics
                {
                    BlocksPending = this.stats.BlocksPending,
                    BlocksPlaced = this.stats.BlocksPlaced,
                    FragmentsProcessed = this.stats.FragmentsProcessed,
                    DeleteCount = this.stats.DeleteCount,
                    AttemptedMoveCount = this.moveHandler.AttemptedMoveCount,
                    SuccessfulMoveCount = this.moveHandler.SuccessfulMoveCount,
                    SkippedMoveCount = this.moveHandler.SkippedMoveCount,
                    DuplicateMoveCount = this.moveHandler.DuplicateMoveCount,
                    BytesTransferredCount = this.moveHandler.BytesTransferredCount,
                    BytesTransferredUnnecessarilyCount = this.moveHandler.BytesTransferredUnnecessarilyCount,
                    CurrentShard = this.stats.CurrentShard
                };
            }
        }

        /// <summary>Releases unmanaged and - optionally - managed resources.</summary>
        public void Dispose()
        {
            // A second call returns here, so Dispose can be called more than once.
            if (this.disposed)
            {
                return;
            }

            // The cursor and the move stage are each disposed and nulled only if still present,
            // independently of each other.
            var c = this.cursor;
            if (c != null)
            {
                c.Dispose();
                this.cursor = null;
            }

            var m = this.moveWorker;
            if (m != null)
            {
                m.Dispose();
                this.moveWorker = null;
            }

            this.disposed = true;
        }

        /// <summary>Runs one iteration of a background worker.</summary>
        /// <param name="outer">The outer.</param>
        /// <returns>An enumerator that yields async operations that must complete before proceeding.</returns>
        public IEnumerator<IAsyncResult> BeginExecute(Async outer)
        {
            // As a background worker, each pass sleeps one second after every shard that yielded
            // no fragments. For example, a pass over five empty shards takes about five seconds.
            return this.PlaceBlocksAsync(outer, TimeSpan.FromSeconds(1.0));
        }

        /// <summary>Start block placement.</summary>
        public void PlaceBlocks()
        {
            // Runs one full pass with no idle delay, so empty shards are passed over without
            // sleeping.
            Async.Execute(x => this.PlaceBlocksAsync(x), null);
        }

        private IEnumerator<IAsyncResult> PlaceBlocksAsync(Async outer, TimeSpan? idleShardDelay = null)
        {
            if (!this.PlacementRequired)
            {
                Log.Error("Seeding placement is not required. Aborting.");
                yield break;
            }

            // With findFirst set, this either jumps to the store's first shard, when the cursor
            // still holds MinimumShard, or resumes at the shard saved by an earlier pass.
            string currentShard = this.AdvanceShard(this.cursor.Current, true);
            do
            {
                IAsyncResult placementRunner = null;

                // Populate the fragment IDs.
                int blockCount = 0;
                // Both counts are per shard; fragmentCount decides below whether to log completion
                // or to sleep.
                int fragmentCount = 0;
                // Only the shard's immediate subdirectories are examined, and each directory name
                // must parse as a BlockId.
                var blockPaths = Directory.GetDirectories(this.fileStore.SeedFileStore.GetShardPath(currentShard), "*", System.IO.SearchOption.TopDirectoryOnly);
                var blocksToPlace = new List<BlockId>();

                foreach (var blockPath in blockPaths)
                {
                    BlockId blockId;
                    // Directories whose names don't parse are logged and skipped, and they stay on
                    // disk.
                    if (!BlockId.TryParse(Path.GetFileName(blockPath), out blockId))
                    {
                        Log.DebugFormat("Unknown seeded block: {0}", blockPath);
                        continue;
                    }

                    // A block with no new fragments is neither counted nor batched, and its
                    // directory is left as it is.
                    var fragments = this.fileStore.SeedFileStore.ListNewSeedFragments(blockId);
                    if (fragments.Count == 0)
                    {
                        Log.DebugFormat("Did not find any fragments in block: {0}", blockPath);
                        continue;
                    }

                    // BlocksPending counts blocks batched but not yet completed;
                    // CompleteBlockPlacement moves that count into BlocksPlaced.
                    this.stats.BlocksPending++;

                    Log.InfoFormat("Found {0} fragments to place in block: {1}", fragments.Count, blockPath);
                    blocksToPlace.Add(blockId);
                    ++blockCount;
                    fragmentCount += fragments.Count;

                    // FragmentsProcessed is a running total across shards and passes of this
                    // instance and is never reset here.
                    this.stats.FragmentsProcessed += fragments.Count;

                    // Wait until we've found enough fragments to upload before starting the inner loop.
                    if (blocksToPlace.Count >= 100)
                    {
                        // The nested run captures this same list. It is awaited before the loop
                        // continues, and CompleteBlockPlacement clears the list afterwards so the
                        // next batch starts empty. For example, a shard with 250 blocks is placed
                        // as batches of 100 and 100 here, then the remaining 50 after the loop.
                        placementRunner = Async.BeginExecute(x => this.PlaceBlocksAsync(x, blocksToPlace), outer, null);
                        yield return placementRunner;
                        this.CompleteBlockPlacement(outer.DequeueAsyncResult(), blocksToPlace);
                    }
                } // foreach block

                // Might have left over blocks we haven't placed yet.
                if (blocksToPlace.Count > 0)
                {
                    placementRunner = Async.BeginExecute(x => this.PlaceBlocksAsync(x, blocksToPlace), outer, null);
                    yield return placementRunner;
                    this.CompleteBlockPlacement(outer.DequeueAsyncResult(), blocksToPlace);
                }

                // Sleep if necessary.
                if (fragmentCount > 0)
                {
                    // A shard that produced fragments moves straight on to the next; the idle
                    // delay applies only to shards where no fragments were found.
                    Log.InfoFormat("Completed placement of {0} blocks ({1} fragments) in shard {2}.", blockCount, fragmentCount.ToString("#,##0"), currentShard);
                }
                else if (idleShardDelay.HasValue)
                {
                    if (Log.IsDebugEnabled)
                    {
                        Log.DebugFormat("Delaying {0}ms before continuing with the placement of the next shard", (int)idleShardDelay.Value.TotalMilliseconds);
                    }

                    // The delay is truncated to whole milliseconds, and the sleep result is
                    // dequeued and ended before the next shard.
                    yield return AsyncSleep.BeginSleep((int)idleShardDelay.Value.TotalMilliseconds, outer.Callback, outer.AsyncState);
                    AsyncSleep.EndSleep(outer.DequeueAsyncResult());
                }

                // Next shard...
                currentShard = this.AdvanceShard(currentShard);
            } while (currentShard != null);
        }

        /// <summary>
        /// Ends the nested run, then clears the batch list so the outer loop can reuse the same
        /// instance. Every pending block is added to BlocksPlaced whatever its upload outcome: 100
        /// pending becomes 100 more placed, and pending resets to 0.
        /// </summary>
        private void CompleteBlockPlacement(IAsyncResult placementRunner, IList<BlockId> blocks)
        {
            var inner = (Async)placementRunner;
            inner.EndExecute();
            blocks.Clear();

            this.stats.BlocksPlaced += this.stats.BlocksPending;

            this.stats.BlocksPending = 0;
        }

        /// <summary>
        /// With findFirst and the cursor at MinimumShard, the store's first shard is taken. With
        /// findFirst and any other value, that value is kept, so the pass resumes there. Without
        /// findFirst, the store's next shard after the given one is taken.
        /// </summary>
        private string AdvanceShard(string currentShard, bool findFirst = false)
        {
            if (findFirst && currentShard == this.fileStore.SeedFileStore.MinimumShard)
            {
                // First time...
                currentShard = this.fileStore.SeedFileStore.FindFirstShard();
            }
            else if (!findFirst)
            {
                currentShard = this.fileStore.SeedFileStore.FindNextShard(currentShard);
            }
            // else we're resuming...

            // Save the current shard offset.
            this.stats.CurrentShard = currentShard;
            // A null result, meaning no shard is left, is saved as MinimumShard so the next pass
            // starts from the first shard. The null itself is still returned, and it ends the
            // outer loop.
            this.cursor.Current = currentShard ?? this.fileStore.SeedFileStore.MinimumShard;

            return currentShard;
        }

        /// <summary>
        /// Places a batch one block at a time: it gets the block's upload responses, then either
        /// discards the local fragments or moves them to the named targets and reports completion,
        /// one response after another.
        /// </summary>
        private IEnumerator<IAsyncResult> PlaceBlocksAsync(Async outer, IEnumerable<BlockId> blocks)
        {
            SeedingFileStore seedingFileStore = this.fileStore.SeedFileStore;

            foreach (var blockId in blocks)
            {
                // Which fragments have we already found in this block? We'll skip them in the following loop.
                var fragmentIds = seedingFileStore.ListNewSeedFragments(blockId);

                // Reserve the block and associate a commit token with it.
                IList<BlockUploadResponse> responses;
                // Legacy block IDs use a separate initiation call; otherwise Id.Value is read, so
                // a non-legacy BlockId must carry an Id.
                if (blockId.LegacyId.HasValue)
                {
                    yield return this.cloudClient.BeginInitiateLegacySeededBlockUpload(blockId.LegacyId.Value, outer.Callback, null);
                    responses = this.cloudClient.EndInitiateLegacySeededBlockUpload(outer.DequeueAsyncResult());
                }
                else
                {
                    yield return this.cloudClient.BeginInitiateSeededBlockUpload(blockId.Id.Value, outer.Callback, null);
                    var temp = this.cloudClient.EndInitiateSeededBlockUpload(outer.DequeueAsyncResult());

                    //// important - wrap the result in a list and pass it to compensate for a defect in the generated Initiate proxy method
                    responses = new List<BlockUploadResponse> { temp };
                }

                // Take the action.
                if (responses.All(x => x.Action != BlockUploadAction.Create))
                {
                    // Delete the fragments.
                    foreach (var fragmentId in fragmentIds)
                    {
                        // When no response asks for Create, every local fragment of the block is
                        // deleted without upload. This includes a list made only of Rebuild
                        // responses and an empty list.
                        seedingFileStore.DeleteFromStorage(fragmentId);

                        this.stats.DeleteCount++;
                    }

                    Log.DebugFormat("Deleting fragments for skipped block {0}.", blockId.Name);
                    continue;
                }

                // Each response gets its own BlockUploadResult, marked as a Disperse transfer and
                // carrying that response's commit token; the move tasks for the response fill its
                // FragmentsUploaded map.
                var requests = responses.ToDictionary(x => x, x => 
                    {
                        var payload = x;

                        var result = new BlockUploadResult
                        {
                            BlockCommitToken = payload.BlockCommitToken,

                            FragmentsUploaded = new Dictionary<byte, FragmentUploadResult>(),

                            Reason = TransferReason.Disperse
                        };

                        return result;
                    });

                // For each fragment, upload it to every target.
                foreach (var item in requests)
                {
                    var request = item.Key;
                    // period is the result object that every move task for this response writes
                    // into and that is sent when the upload is completed.
                    var period = item.Value;

                    // Responses with any other action are logged and skipped. Their result stays
                    // empty, which keeps every fragment of the block on disk at cleanup.
                    if (request.Action != BlockUploadAction.Create && request.Action != BlockUploadAction.Rebuild)
                    {
                        Log.ErrorFormat("Unknown action: {0}", request.Action);
                        continue;
                    }

                    // For each fragment to be uploaded.
                    var targets = new Queue<FragmentUploadTarget>(request.Targets);
                    // One target queue is shared by all tasks of this response, so each target is
                    // used by at most one move attempt. A fragment that fails on a target takes
                    // the next target still in the queue.
                    foreach (var position in request.FragmentPositions)
                    {
                        // SingleOrDefault matches by fragment number and throws if two local
                        // fragments share a number. A requested position with no local fragment is
                        // skipped, so it is never recorded as placed.
                        var fragmentId = fragmentIds.SingleOrDefault(x => x.FragmentNumber == position);
                        if (fragmentId == null)
                        {
                            Log.Debug("The requested fragment is not available.");
                            continue;
                        }

                        var task = new FragmentMoveTask
                        {
                            Targets = targets,
                            BlockId = request.BlockId,
                            FragmentId = fragmentId,
                            Result = period
                        };

                        // The blocking enqueue waits while the stage is full, so this loop is
                        // paced by how fast moves complete.
                        yield return this.moveWorker.BeginEnqueueBlocking(task, outer.Callback, outer.AsyncState);
                        this.moveWorker.EndEnqueueBlocking(outer.DequeueAsyncResult());
                    } // for each fragment provided

                    // Flush waits for every queued move, so FragmentsUploaded is complete before
                    // it is reported.
                    yield return this.moveWorker.BeginFlush(outer.Callback, outer.AsyncState);
                    this.moveWorker.EndFlush(outer.DequeueAsyncResult());

                    // Finish the upload!
                    yield return this.cloudClient.BeginCompleteSeededBlockUpload(request.BlockId, period, outer.Callback, null);
                    // Only a RestfulException from completion is caught. It clears
                    // FragmentsUploaded so cleanup keeps the fragments for a later pass; any other
                    // exception propagates out of this run.
                    try
                    {
                        this.cloudClient.EndCompleteSeededBlockUpload(outer.DequeueAsyncResult());
                    }
                    catch (RestfulException e)
                    {
                        period.FragmentsUploaded.Clear();
                        ExceptionLogger.WarnWithException(Log, e, "Failed completing seeded block upload. Will try again later.");
                        // Allow request to not complete;
                    }
                } // for each block being requested

                // Clean up.
                foreach (var fragmentId in fragmentIds.Where(x => requests.Values.All(request => request.FragmentsUploaded.ContainsKey(x.FragmentNumber))))
                {
                    // A fragment is deleted only when every response's result records its number.
                    // For example, with one response recording positions 0 and 1 and another only
                    // 0, fragment 0 is deleted and fragment 1 is kept.
                    seedingFileStore.DeleteFromStorage(fragmentId);
                    this.stats.DeleteCount++;
                }
            }
        }
        
        /// <summary>The statistics for a SeedPlacer's current activity.</summary>
        public sealed class Statistics
        {
            /// <summary>
            /// Gets or sets the number of blocks that are currently being placed.
            /// </summary>
            public int BlocksPending { get; set; }

            /// <summary>
            /// Gets or sets the total number of blocks placed since the last run.
            /// </summary>
            public int BlocksPlaced { get; set; }

            /// <summary>
            /// Gets or sets the number of fragments in the queue to be processed.
            /// </summary>
            public int FragmentsProcessed { get; set; }

            /// <summary>
            /// Gets or sets the total number of seeded files that have been deleted since the last run.
            /// </summary>
            public long DeleteCount { get; set; }

            /// <summary>
            /// Gets or sets the attempted move count.
            /// </summary>
            public long AttemptedMoveCount { get; set; }

            /// <summary>
            /// Gets or sets the successful move count.
            /// </summary>
            public long SuccessfulMoveCount { get; set; }

            /// <summary>
            /// Gets or sets the count of duplicate moves.
            /// </summary>
            public long DuplicateMoveCount { get; set; }

            /// <summary>
            /// Gets or sets the count of skipped moves.
            /// </summary>
            public long SkippedMoveCount { get; set; }

            /// <summary>
            /// Gets or sets the bytes transferred count.
            /// </summary>
            public long BytesTransferredCount { get; set; }

            /// <summary>
            /// Gets or sets the bytes transferred unnecessarily count.
            /// </summary>
            public long BytesTransferredUnnecessarilyCount { get; set; }

            /// <summary>
            /// Gets or sets the current shard.
            /// </summary>
            public string CurrentShard { get; set; }
        }

        /// <summary>
        /// One fragment move. The target queue and the result object are shared with the other
        /// tasks of the same response; FragmentId names the local fragment to read, and BlockId is
        /// the block it is uploaded under.
        /// </summary>
        private class FragmentMoveTask : Event
        {
            public Queue<FragmentUploadTarget> Targets { get; set; }

            public ulong BlockId { get; set; }

            public FragmentId FragmentId { get; set; }

            public BlockUploadResult Result { get; set; }
        }

        /// <summary>
        /// Stage handler that offers each fragment to targets in turn until one accepts it or the
        /// queue runs out. It keeps a bounded memory of endpoints that failed to connect, along
        /// with counters shared by all moves.
        /// </summary>
        private class FragmentMoveEventHandler : CancelingStageAsyncEventHandler<FragmentMoveTask>
        {
            /// <summary>
            /// Upper bound on remembered bad endpoints. Past it, the oldest are forgotten and can
            /// be tried again.
            /// </summary>
            private const int BadEndpointMruLimit = 1000;

            private readonly FragmentFileStore fileStore;

            /// <summary>
            /// The set answers lookups and the queue keeps insertion order; both are changed
            /// together under the set's lock.
            /// </summary>
            private readonly HashSet<IPEndPoint> badEndpointSet = new HashSet<IPEndPoint>();

            private readonly Queue<IPEndPoint> badEndpointMru = new Queue<IPEndPoint>(BadEndpointMruLimit);

            /// <summary>
            /// These counters are updated with Interlocked because moves run concurrently on the
            /// stage.
            /// </summary>
            private long successCount;

            private long ignoreCount;

            private long attemptCount;

            private long skipCount;

            private long bytesTransferred;

            private long bytesTransferredUnnecessarily;

            public FragmentMoveEventHandler(FragmentFileStore fileStore)
            {
                this.fileStore = fileStore;
            }

            public long AttemptedMoveCount
            {
                get { return this.attemptCount; }
            }

            public long SuccessfulMoveCount
            {
                get { return this.successCount; }
            }

            public long DuplicateMoveCount
            {
                get { return this.ignoreCount; }
            }

            public long SkippedMoveCount
            {
                get { return this.skipCount; }
            }

            public long BytesTransferredCount
            {
                get { return this.bytesTransferred; }
            }

            public long BytesTransferredUnnecessarilyCount
            {
                get { return this.bytesTransferredUnnecessarily; }
            }

            protected override IEnumerator<IAsyncResult> HandleEventsAsync(Async outer, IEnumerable<FragmentMoveTask> events)
            {
                foreach (var receivedEvent in events)
                {
                    // Becomes true on a successful put or a Conflict reply; until then the loop
                    // keeps taking targets.
                    bool addFragmentToResult = false;

                    do
                    {
                        // Cancellation abandons this and all remaining events without recording
                        // any result.
                        if (this.IsCanceled)
                        {
                            yield break;
                        }

                        FragmentUploadTarget target;
                        var availableTargets = receivedEvent.Targets;
                        // Concurrent tasks of one response dequeue from the same queue, so access
                        // is locked. break leaves the fragment unplaced when no targets remain;
                        // continue discards a target without an endpoint and goes round again.
                        lock (availableTargets)
                        {
                            if (receivedEvent.Targets.Count <= 0)
                            {
                                Log.Debug("No target nodes remain.");
                                break;
                            }

                            target = receivedEvent.Targets.Dequeue();
                            if (target.EndPoint == null)
                            {
                                Log.Debug("The target has no IPEndPoint.");
                                continue;
                            }
                        }

                        bool badEndpoint;
                        lock (this.badEndpointSet)
                        {
                            // Endpoints that recently failed to connect are counted as skipped and
                            // not tried, but the target is still used up.
                            badEndpoint = this.badEndpointSet.Contains(target.EndPoint);
                        }

                        if (badEndpoint)
                        {
                            Interlocked.Increment(ref this.skipCount);
                            continue;
                        }

                        if (Log.IsDebugEnabled)
                        {
                            Log.DebugFormat(
                                "Moving fragment {0} to {1}",
                                receivedEvent.FragmentId,
                                target.EndPoint);
                        }

                        // A new client for each attempt, with a random overlay ID string as its
                        // connection group.
                        NodeClient client = new NodeClient(target.EndPoint) { ConnectionGroup = OverlayId.Random().ToString() };

                        Interlocked.Increment(ref this.attemptCount);
                        // RegisterRestfulOperation ties the client to this handler until the using
                        // block ends, covering the throttle wait and the upload.
                        using (var token = this.RegisterRestfulOperation(client))
                        {
                            // When a disk throttle is configured, one unit is consumed before the
                            // fragment is read.
                            if (ContributionHost.DiskThrottle != null)
                            {
                                yield return ContributionHost.DiskThrottle
                                                                       .BeginConsume(1, outer.Callback, null);
                                ContributionHost.DiskThrottle.EndConsume(outer.DequeueAsyncResult());
                            }

                            using (System.IO.Stream stream = this.fileStore.ReadFragment(receivedEvent.FragmentId))

                            // since the stream is directional, we can count on ThrottleStream to throttle only the outgoing bits and not the incoming HTTP response on the same connection
                            using (var uploadThrottledStream = ThrottledStream.FromThrottle(stream, ContributionHost.UploadThrottle, true))
                            {
                                // A fresh ID for each attempt, sent with the put and echoed in
                                // failure logs.
                                var requestId = Guid.NewGuid().ToString();

                                bool subsequentFragmentCopy = false;
                                // The uploaded ID takes the block from the task's numeric BlockId,
                                // while the fragment number and hash come from the local fragment.
                                var fragment = new FragmentId
                                {
                                    BlockId = receivedEvent.BlockId,
                                    FragmentNumber = receivedEvent.FragmentId.FragmentNumber,
                                    Hash = receivedEvent.FragmentId.Hash
                                };

                                yield return client.BeginPutFragment(
                                    fragment,
                                    uploadThrottledStream,
                                    TransferReason.Disperse,
                                    requestId,
                                    outer.Callback,
                                    outer.AsyncState);

                                try
                                {
                                    client.EndPutFragment(outer.DequeueAsyncResult());

                                    Interlocked.Increment(ref this.successCount);
                                    // The throttled stream's position after the put is taken as
                                    // the number of bytes sent.
                                    Interlocked.Add(ref this.bytesTransferred, uploadThrottledStream.Position);

                                    addFragmentToResult = true;
                                }
                                catch (RestfulException e)
                                {
                                    // Every failed put adds the bytes read so far to the handler's
                                    // unnecessary total, including a Conflict reply that still
                                    // counts as placed.
                                    Interlocked.Add(ref this.bytesTransferredUnnecessarily, uploadThrottledStream.Position);

                                    // if there's a connection error, ignore the error and try again with another node.
                                    if (e.Status == RestfulStatus.ConnectionFailed)
                                    {
                                        // A connection failure records the endpoint once, under
                                        // the lock; the loop then tries the next target.
                                        lock (this.badEndpointSet)
                                        {
                                            if (!this.badEndpointSet.Contains(target.EndPoint))
                                            {
                                                Log.WarnFormat(
                                                    "connection failure when attempting to move fragment to endpoint {0}, request ID {1}, will skip further moves to the endpoint.",
                                                    target.EndPoint,
                                                    requestId);
                                                this.badEndpointSet.Add(target.EndPoint);
                                                this.badEndpointMru.Enqueue(target.EndPoint);
                                                // For example, adding the 1001st endpoint evicts the
                                                // first one queued, and it is removed from the set
                                                // as well.
                                                while (this.badEndpointMru.Count > BadEndpointMruLimit)
                                                {
                                                    IPEndPoint endpoint = this.badEndpointMru.Dequeue();
                                                    this.badEndpointSet.Remove(endpoint);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Conflict means the target already holds the fragment. It
                                        // counts as a duplicate and as placed, but its bytes are
                                        // not credited to the result.
                                        if (e.StatusCode == HttpStatusCode.Conflict)
                                        {
                                            Interlocked.Increment(ref this.ignoreCount);
                                            addFragmentToResult = true;
                                            subsequentFragmentCopy = true; // this is a duplicate (already exists)
                                        }
                                        else if (!this.IsCanceled)
                                        {
                                            Log.WarnFormat("failed to move fragment to endpoint {0}, request ID {1}: {2}.", target.EndPoint, requestId, e);
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    // Fatal exceptions are rethrown; any other is logged unless
                                    // canceled, and the loop moves on to the next target.
                                    if (ExceptionUtil.IsFatal(e))
                                    {
                                        throw;
                                    }

                                    Interlocked.Add(ref this.bytesTransferredUnnecessarily, uploadThrottledStream.Position);

                                    if (!this.IsCanceled)
                                    {
                                        ExceptionLogger.WarnWithException(
                                            Log,
                                            e,
                                            "failed to move fragment to endpoint {0}, request ID {1}",
                                            target.EndPoint,
                                            requestId);
                                    }
                                }

                                var result = receivedEvent.Result;
                                // Tasks of the same response run concurrently and share this
                                // result, so updates are locked. Dictionary.Add throws if the
                                // position is already recorded.
                                lock (result)
                                {
                                    if (addFragmentToResult)
                                    {
                                        var position = receivedEvent.FragmentId.FragmentNumber;
                                        var report = new FragmentUploadResult { FragmentPosition = position, TargetId = target.TargetId };
                                        receivedEvent.Result.FragmentsUploaded.Add(position, report);

                                        if (!subsequentFragmentCopy)
                                        {
                                            // A duplicate adds bytes to neither result total. A
                                            // success adds to BytesTransferredAndUsed, and a
                                            // failure adds to BytesTransferredUnnecessarily.
                                            receivedEvent.Result.BytesTransferredAndUsed += uploadThrottledStream.Position;
                                        }
                                    }
                                    else
                                    {
                                        receivedEvent.Result.BytesTransferredUnnecessarily += uploadThrottledStream.Position;
                                    }
                                }
                            } // end using stream, ps
                        } // using token
                    }
                    while (!addFragmentToResult); // attempt a different node for the same event.
                } // foreach event
            }
        }
    }
}
