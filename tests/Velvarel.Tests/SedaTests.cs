/*
 * Tests the stage and token buckets in Velvarel.Core.Seda. FiniteStage is driven with small
 * capacities. A handler that throws on one event shows that the failure reaches
 * Util.StageExceptionHandler while the other events are still handled. A gated handler holds
 * batches so that a blocking enqueue can be timed out, or let in by a cancel. Capacity 0 refuses
 * everything. RateRatio measures how many tokens a bucket grants over about half a second,
 * relative to its TokensPerSecond.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Velvarel.Core;
using Velvarel.Core.Seda;
using Xunit;

namespace Velvarel.Tests
{
    // Alone: the rates need the thread pool's timers on time, and the stage test sets a global handler.
    [CollectionDefinition("Seda", DisableParallelization = true)]
    public class SedaCollection
    {
    }

    [Collection("Seda")]
    public class SedaTests
    {
        private sealed class NumberEvent : Event
        {
            public int Number { get; set; }
        }

        // Records the events it handles and fails on number 3.
        private sealed class RecordingHandler : StageEventHandler<NumberEvent>
        {
            /// <summary>
            /// Added to under a lock and sorted by the test before comparing, so the assertion
            /// holds whatever order or thread the batches run on.
            /// </summary>
            public readonly List<int> Handled = new List<int>();

            protected override void HandleEvents(IEnumerable<NumberEvent> events)
            {
                foreach (var e in events)
                {
                    // Event 3 is never recorded. The test expects this exception to reach
                    // Util.StageExceptionHandler exactly once, and events 1, 2, 4 and 5 to be
                    // handled anyway.
                    if (e.Number == 3)
                    {
                        throw new InvalidOperationException("event 3 failed");
                    }
                    lock (Handled)
                    {
                        Handled.Add(e.Number);
                    }
                }
            }
        }

        [Fact]
        public void StageRunsEventsAndReportsFailure()
        {
            var reported = new List<Exception>();
            // The handler is global, so the previous one is saved here and put back in finally
            // even when an assertion fails.
            var previous = Util.StageExceptionHandler;
            Util.StageExceptionHandler = (type, ex) => { lock (reported) reported.Add(ex); };
            try
            {
                var handler = new RecordingHandler();
                // Capacity 10 is enough for all five events to be accepted without refusal.
                using (var stage = new FiniteStage<NumberEvent>(handler, 10))
                {
                    for (var i = 1; i <= 5; i++)
                    {
                        stage.Enqueue(new NumberEvent { Number = i });
                    }
                    // Flush is relied on to return once the queued events have been handled, so
                    // the lists are complete when they are checked.
                    stage.Flush();
                }

                handler.Handled.Sort();
                Assert.Equal(new[] { 1, 2, 4, 5 }, handler.Handled);
                Assert.Single(reported);
                Assert.Equal("event 3 failed", reported[0].Message);
            }
            finally
            {
                Util.StageExceptionHandler = previous;
            }
        }

        // Holds every batch until the gate opens.
        private sealed class GatedHandler : StageEventHandler<NumberEvent>
        {
            /// <summary>
            /// Starts closed, so every batch blocks inside HandleEvents until the test sets it.
            /// </summary>
            public readonly ManualResetEvent Gate = new ManualResetEvent(false);
            public readonly List<int> Handled = new List<int>();

            protected override void HandleEvents(IEnumerable<NumberEvent> events)
            {
                Gate.WaitOne();
                lock (Handled)
                {
                    foreach (var e in events)
                    {
                        Handled.Add(e.Number);
                    }
                }
            }
        }

        /// <summary>
        /// With capacity 1 and the gate closed, events 1 and 2 are accepted but event 3 has to wait
        /// for room. EnqueueBlocking with 50 gives up with TimeoutException, and event 3 is never
        /// handled.
        /// </summary>
        [Fact]
        public void BlockedEnqueueTimesOutWithoutBeingHandled()
        {
            var handler = new GatedHandler();
            using (var stage = new FiniteStage<NumberEvent>(handler, 1))
            {
                stage.Enqueue(new NumberEvent { Number = 1 });
                stage.Enqueue(new NumberEvent { Number = 2 });
                Assert.Throws<TimeoutException>(() => stage.EnqueueBlocking(new NumberEvent { Number = 3 }, 50));
                handler.Gate.Set();
                stage.Flush();
            }

            // Compared without sorting, so events 1 and 2 must also be handled in enqueue order.
            Assert.Equal(new[] { 1, 2 }, handler.Handled);
        }

        [Fact]
        public void BlockedEnqueueAdmittedByACancelSucceeds()
        {
            var handler = new GatedHandler();
            using (var stage = new FiniteStage<NumberEvent>(handler, 1))
            {
                stage.Enqueue(new NumberEvent { Number = 1 });
                var queued = new NumberEvent { Number = 2 };
                stage.Enqueue(queued);
                // Returns while event 3 is still waiting for room in the stage.
                var pending = stage.BeginEnqueueBlocking(new NumberEvent { Number = 3 }, null, null);
                // Cancelling event 2 while it is still queued removes exactly one event. That
                // frees the room event 3 was waiting for, so EndEnqueueBlocking completes instead
                // of failing.
                Assert.Equal(1, stage.Cancel(queued));
                stage.EndEnqueueBlocking(pending);
                handler.Gate.Set();
                stage.Flush();
            }

            // Event 2 was cancelled before it reached the handler, so only 1 and 3 are handled.
            Assert.Equal(new[] { 1, 3 }, handler.Handled);
        }

        [Fact]
        public void FullStageRefusesEvents()
        {
            using (var stage = new FiniteStage<NumberEvent>(new RecordingHandler(), 0))
            {
                // Capacity 0 refuses even the first event, throwing StageFullException from the
                // non-blocking Enqueue.
                Assert.Throws<StageFullException>(() => stage.Enqueue(new NumberEvent { Number = 1 }));
            }
        }

        // Consumes chunks for half a second and returns the tokens granted per second of the rate.
        private static double RateRatio(TokenBucketBase bucket, int chunk)
        {
            // The first grant is taken before the stopwatch starts and is not counted, so whatever
            // the bucket holds at the start is left out of the measured rate.
            bucket.EndConsume(bucket.BeginConsume(chunk, null, null));
            long granted = 0;
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 500)
            {
                // EndConsume returns the number of tokens granted, and the loop sums these until
                // 500 ms have passed.
                granted += bucket.EndConsume(bucket.BeginConsume(chunk, null, null));
            }
            // For example, if TokensPerSecond is 200 and 100 tokens were granted in 0.5 s, the
            // ratio is 100 / (0.5 × 200) = 1.0.
            return granted / (watch.Elapsed.TotalSeconds * bucket.TokensPerSecond);
        }

        [Fact]
        public void GreedyTokenBucketKeepsItsRate()
        {
            using (var bucket = new GreedyTokenBucket(200, 1))
            {
                // The rate measured with single-token consumes must fall within 20% of the
                // bucket's TokensPerSecond.
                Assert.InRange(RateRatio(bucket, 1), 0.8, 1.2);
            }
        }

        [Fact]
        public void FairTokenBucketKeepsItsRate()
        {
            using (var bucket = new FairTokenBucket(1000000, 0, 100))
            {
                // Each consume asks for 65536 tokens, and the same 20% band applies.
                Assert.InRange(RateRatio(bucket, 65536), 0.8, 1.2);
            }
        }
    }
}
