/*
 * Carries out the node tasks cloud control hands over, one list at a time, through PerformTasks,
 * which sorts each task by its subclass. Settings tasks are applied at once on the caller's
 * thread. Bcheck tasks go into a locked queue that a background thread drains; for each one it
 * fetches a fragment from the target node, compares its SHA-1 against the expected hash and
 * reports the result. A recovery task starts a thread-pool loop, and an interlocked flag keeps a
 * second loop from starting while one runs. Stop wakes and ends the queue thread, and every path
 * counts its outcome in a shared Statistics object that callers read as a copy.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using log4net;
using Velvarel.Control.Client;
using Velvarel.Control.Client.Model;
using Velvarel.Control.Repository;
using Velvarel.Core;
using Velvarel.Core.Http;
using Velvarel.Core.Log;
using Velvarel.Core.Rest;
using Velvarel.Node;
using Velvarel.Node.Storage;

namespace Velvarel.Storage.Node.Contribution
{
    /// <summary>
    /// Performs the tasks cloud control hands out with the heartbeat: settings are adjusted at once, bchecks run
    /// one after another on the task thread, and a recovery task recovers blocks until none needs it.
    /// </summary>
    internal sealed class TaskAgent
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TaskAgent));

        /// <summary>
        /// Counters for each task kind and its outcome. All members are ints, so the memberwise
        /// Clone gives callers a full snapshot that later increments leave unchanged.
        /// </summary>
        public class Statistics
        {
            public int BcheckTestsReceived { get; set; }
            public int BcheckTestsSuccessful { get; set; }
            public int BcheckTestsNoEndpoint { get; set; }
            public int BcheckTestsPutFailed { get; set; }
            /// <summary>
            /// Counts both failed fetches and fragments whose hash does not match.
            /// </summary>
            public int BcheckTestsGetFailed { get; set; }
            public int BcheckTestsFailedReport { get; set; }
            public int RecoverBlocksReceived { get; set; }
            public int RecoverBlocksSuccessful { get; set; }
            public int RecoverBlocksCancelled { get; set; }
            public int RecoverBlocksFragmentsRepaired { get; set; }
            /// <summary>
            /// Recovery tasks that arrived while a recovery loop was already running.
            /// </summary>
            public int RecoverBlocksIgnored { get; set; }
            public int RecoverBlocksNotNeeded { get; set; }
            /// <summary>
            /// Counts recovery results that did not succeed as well as exceptions thrown by the
            /// loop.
            /// </summary>
            public int RecoverBlockErrors { get; set; }

            public Statistics Clone()
            {
                return (Statistics)MemberwiseClone();
            }
        }

        private readonly ICloudControlClient controlClient;
        private readonly HttpServer httpServer;
        private readonly NodeSettings settings;
        private readonly Statistics stats = new Statistics();
        /// <summary>
        /// The queue is also the monitor that PerformTasks pulses and the task thread waits on, so
        /// every access to it happens under lock (bchecks).
        /// </summary>
        private readonly Queue<BcheckTestInfo> bchecks = new Queue<BcheckTestInfo>();
        private readonly Thread taskThread;
        /// <summary>
        /// Either 0 or 1. The first recovery task sets it to 1 and the recovery loop's finally
        /// block sets it back to 0.
        /// </summary>
        private int recovering;
        /// <summary>
        /// Volatile, because the recovery loop reads it on a pool thread without taking the queue
        /// lock.
        /// </summary>
        private volatile bool stopped;

        public TaskAgent(ICloudControlClient controlClient, HttpServer httpServer, NodeSettings settings, FragmentFileStore fileStore)
        {
            this.controlClient = controlClient;
            this.httpServer = httpServer;
            this.settings = settings;
            // The thread is a background thread, so it does not keep the process alive. Starting
            // it here means bchecks queued right after construction get picked up.
            taskThread = new Thread(RunBchecks) { IsBackground = true, Name = "TaskAgent" };
            taskThread.Start();
        }

        public Statistics CurrentStatistics { get { return stats.Clone(); } }

        /// <summary>
        /// A null list is ignored. A task whose subclass is none of the three kinds is only logged.
        /// For example, two bchecks and one recovery task queue two tests and start one recovery
        /// loop, unless a loop is already running.
        /// </summary>
        public void PerformTasks(IList<NodeTask> tasks)
        {
            if (tasks == null)
            {
                return;
            }

            foreach (var task in tasks)
            {
                Log.InfoFormat("received task: {0}", task);
                var bcheck = task.Subclass as NodeTask.BcheckTask;
                var adjust = task.Subclass as NodeTask.AdjustSettingsTask;
                if (bcheck != null)
                {
                    stats.BcheckTestsReceived++;
                    lock (bchecks)
                    {
                        bchecks.Enqueue(new BcheckTestInfo(bcheck.TargetIdCumEndPoint, bcheck.SpecificFragmentToGet, bcheck.ScheduledTime));
                        // Pulse must be called under the lock. It wakes the task thread if that
                        // thread is blocked in Monitor.Wait on an empty queue.
                        Monitor.Pulse(bchecks);
                    }
                }
                else if (adjust != null)
                {
                    AdjustSettings(adjust);
                }
                else if (task.Subclass is NodeTask.RecoveryTask)
                {
                    stats.RecoverBlocksReceived++;
                    // CompareExchange writes 1 only when the flag is 0 and returns the old value.
                    // A result of 0 means this call won the flag and must start the loop.
                    if (Interlocked.CompareExchange(ref recovering, 1, 0) == 0)
                    {
                        ThreadPool.QueueUserWorkItem(RecoverBlocks);
                    }
                    else
                    {
                        stats.RecoverBlocksIgnored++;
                    }
                }
            }
        }

        /// <summary>
        /// Queued bchecks are dropped. A bcheck that is already running still finishes and sends
        /// its report; after that the thread sees the flag and returns. The recovery loop checks
        /// the flag before each block.
        /// </summary>
        public void Stop()
        {
            stopped = true;
            lock (bchecks)
            {
                bchecks.Clear();
                Monitor.Pulse(bchecks);
            }
        }

        private void AdjustSettings(NodeTask.AdjustSettingsTask task)
        {
            // values below zero were not sent and leave the setting as it is
            httpServer.SetMaxRequests(
                task.MaxConcurrentRequests > 0 ? (int)task.MaxConcurrentRequests : httpServer.MaxConcurrentRequests,
                task.MaxQueueLength > 0 ? (int)task.MaxQueueLength : httpServer.MaxRequestsQueued);
            // A limit of zero or below sets the batch size limit to 0.
            FragmentConfirmer.ConfirmBatchSizeLimit = task.ConfirmBatchLimit > 0 ? (uint)task.ConfirmBatchLimit : 0;
            // The backoff is taken as sent, without a range check.
            FragmentConfirmer.ConfirmBackoffLimit = TimeSpan.FromSeconds(task.ConfirmBackoffLimitInSeconds);

            var host = ContributionHost.Current;
            // When no contribution host is running, only the HTTP and confirmer limits change.
            if (host != null)
            {
                host.AdjustSettings(task);
            }
        }

        private void RunBchecks()
        {
            while (true)
            {
                BcheckTestInfo test;
                lock (bchecks)
                {
                    // The loop re-tests after each wake-up, because the pulse from Stop arrives
                    // with an empty queue.
                    while (bchecks.Count == 0 && !stopped)
                    {
                        Monitor.Wait(bchecks);
                    }

                    // This is checked after waking, so a stop leaves the thread even if items were
                    // queued after the Clear.
                    if (stopped)
                    {
                        return;
                    }

                    test = bchecks.Dequeue();
                }

                // The bcheck runs outside the lock, so PerformTasks can keep queueing while the
                // fetch takes time.
                var report = new BcheckReport(test.TargetEndpoint.Id, settings.NodeId, test.ScheduledTime, RunBcheck(test));
                try
                {
                    // Begin and End are called back to back, so the thread blocks until the report
                    // is sent.
                    controlClient.EndPutBcheckReport(controlClient.BeginPutBcheckReport(report, null, null));
                }
                catch (Exception e)
                {
                    // A fatal exception ends the task thread. Any other exception costs only this
                    // report, and the loop goes on to the next test.
                    if (e.IsFatal())
                    {
                        throw;
                    }

                    stats.BcheckTestsFailedReport++;
                    Log.WarnWithException(e, "failed to send {0}.", report);
                }
            }
        }

        // fetches the fragment from the target node and checks its content against its hash
        private BcheckResult RunBcheck(BcheckTestInfo test)
        {
            if (test.TargetEndpoint.EndPoint == null)
            {
                stats.BcheckTestsNoEndpoint++;
                return BcheckResult.NoTargetEndpoint;
            }

            try
            {
                var client = new NodeClient(test.TargetEndpoint.EndPoint);
                byte[] hash;
                // Each fetch carries a fresh GUID string and is marked as an availability test.
                using (var stream = client.EndGetFragment(client.BeginGetFragment(test.TestFragment, TransferReason.AvailabilityTest, Guid.NewGuid().ToString(), null, null)))
                using (var sha1 = CryptoUtil.CreateSHA1ForLargeBuffers())
                {
                    hash = sha1.ComputeHash(stream);
                }

                // The hash is taken over the whole stream and must equal the hash the test expects
                // for the fragment.
                if (new HashId(hash) != test.TestFragment.Hash)
                {
                    stats.BcheckTestsGetFailed++;
                    return BcheckResult.InvalidFragmentHash;
                }

                stats.BcheckTestsSuccessful++;
                return BcheckResult.Success;
            }
            catch (Exception e)
            {
                if (e.IsFatal())
                {
                    throw;
                }

                stats.BcheckTestsGetFailed++;
                Log.WarnWithException(e, "bcheck of {0} at {1} failed.", test.TestFragment, test.TargetEndpoint.EndPoint);
                // A REST error and any other exception produce different results in the report.
                return e is RestfulException ? BcheckResult.GetRestfulException : BcheckResult.GetGeneralException;
            }
        }

        private void RecoverBlocks(object state)
        {
            try
            {
                var host = ContributionHost.Current;
                // The host is read once. Each pass recovers one block until the agent stops or the
                // host or its client is missing.
                while (!stopped && host != null && host.Client != null)
                {
                    var result = host.Client.RecoverBlock();
                    // The first result that is not needed, cancelled or failed ends the loop; only
                    // successes keep it going.
                    if (result.RecoveryNotNeeded)
                    {
                        stats.RecoverBlocksNotNeeded++;
                        return;
                    }

                    if (result.RecoveryCancelled)
                    {
                        stats.RecoverBlocksCancelled++;
                        return;
                    }

                    if (!result.RecoverySucceeded)
                    {
                        stats.RecoverBlockErrors++;
                        return;
                    }

                    stats.RecoverBlocksSuccessful++;
                    // For example, three successful blocks that repaired 2, 1 and 4 fragments add
                    // 3 to the success count and 7 to the repaired count.
                    stats.RecoverBlocksFragmentsRepaired += result.FragmentsRecovered;
                }
            }
            catch (Exception e)
            {
                if (e.IsFatal())
                {
                    throw;
                }

                stats.RecoverBlockErrors++;
                Log.ErrorWithException(e, "block recovery failed.");
            }
            finally
            {
                // This resets in finally, so every exit from the loop, including a thrown
                // exception, lets the next recovery task start a new loop.
                Interlocked.Exchange(ref recovering, 0);
            }
        }
    }
}
