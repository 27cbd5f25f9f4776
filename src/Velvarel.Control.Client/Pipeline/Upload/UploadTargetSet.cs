/*
 * Tracks the targets available to one group of upload fragments. Callers take targets from a
 * locked queue and report each fragment's outcome through FragmentDone. When the last pending
 * fragment reports, the set logs a summary built from its outcome counters and the per-target
 * results in TargetResults. A static count of consecutive failed sets is raised by each
 * UploadSetFailedEventArgs and cleared whenever a set finishes with no failed fragments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using log4net;
using Velvarel.Control.Client.Model;

namespace Velvarel.Control.Client.Pipeline.Upload
{
    class UploadTargetSet
    {
        static ILog log = LogManager.GetLogger(typeof(UploadTargetSet));

        /// <summary>
        /// Copies the set's counters at construction. Creating one also increments the shared
        /// consecutive-failure count, so ConsecutiveFailures is 1 for the first failed set after a
        /// clean one, 2 for the next, and so on.
        /// </summary>
        public class UploadSetFailedEventArgs : EventArgs
        {
            public UploadSetFailedEventArgs(UploadTargetSet failedSet)
            {
                TargetCount = failedSet.TargetResults.Count;
                SuccessCount = failedSet.SuccessCount;
                FailureCount = failedSet.FailureCount;
                SkipCount = failedSet.SkipCount;
                ConsecutiveFailures = Interlocked.Increment(ref consecutiveFailures);
            }

            public int TargetCount { get; private set; }
            public uint SuccessCount { get; private set; }
            public uint FailureCount { get; private set; }
            public uint SkipCount { get; private set; }
            public int ConsecutiveFailures { get; private set; }
        }

        public uint SuccessCount { get; private set; }
        public uint FailureCount { get; private set; }
        public uint SkipCount { get; private set; }
        /// <summary>
        /// Keyed by target ID. Every target starts as NotStarted, and the end-of-set report counts
        /// entries by result value.
        /// </summary>
        internal Dictionary<int, UploadTargetResult> TargetResults { get; private set; }

        readonly int setId;
        readonly Queue<FragmentUploadTarget> targets;
        static int nextId;
        /// <summary>
        /// Shared by all sets. It is raised atomically by each UploadSetFailedEventArgs and reset
        /// to zero when a set completes without failures.
        /// </summary>
        static int consecutiveFailures = 0;
        int fragmentCount;
        /// <summary>
        /// Counts down from fragmentCount. The report fires only on the call that brings it to
        /// exactly zero.
        /// </summary>
        int pendingCount;

        public UploadTargetSet(ICollection<FragmentUploadTarget> targets, int fragmentCount)
        {
            this.setId = Interlocked.Increment(ref nextId);
            this.targets = new Queue<FragmentUploadTarget>(targets);

            TargetResults = new Dictionary<int, UploadTargetResult>();
            // Dictionary.Add throws if two targets share a TargetId.
            foreach (var target in targets)
            {
                //We don't know if it will be successful, or that it won't be reset to 'ready' later
                TargetResults.Add(target.TargetId, UploadTargetResult.NotStarted);
            }

            this.fragmentCount = fragmentCount;
            this.pendingCount = fragmentCount;

            if (log.IsDebugEnabled)
            {
                var descriptions = new List<string>(from target in targets select string.Format("{0}->{1}", target.TargetId, target.EndPoint));
                log.DebugFormat("Target set {0}: {1}", setId, string.Join(", ", descriptions.ToArray()));
            }
        }

        /// <summary>
        /// The lock gives concurrent callers different targets. Once the queue is empty, every call
        /// returns null.
        /// </summary>
        public FragmentUploadTarget DequeueTarget()
        {
            lock (targets)
            {
                if (targets.Count > 0)
                {
                    return targets.Dequeue();
                }
            }
            return null;
        }

        public enum FragmentOutcome
        {
            TransferSuccess,
            Destination409,
            TransferFailure
        }
        /// <summary>
        /// A 409 from the destination is tallied as a skip, not a failure, before the fragment is
        /// counted off the pending total.
        /// </summary>
        public void FragmentDone(FragmentOutcome outcome)
        {
            switch (outcome)
            {
                case FragmentOutcome.TransferSuccess:
                    ++SuccessCount;
                    break;
                case FragmentOutcome.TransferFailure:
                    ++FailureCount;
                    break;
                case FragmentOutcome.Destination409:
                    ++SkipCount;
                    break;
            }

            FragmentDone();
        }

        void FragmentDone()
        {
            // Only the move from 1 to 0 reports. With fragmentCount 0 the first call goes to -1,
            // so no report is ever logged; calls beyond fragmentCount are ignored the same way.
            if (Interlocked.Decrement(ref pendingCount) == 0)
            {
                var report = new StringBuilder(150);
                report.AppendFormat("upload target set [{0}]: {1} targets", setId, TargetResults.Count);
                // Both Successful and AlreadyUploaded targets count as success here.
                AppendNonZeroStatement(report, "success", TargetResults.Values.Count(result => result == UploadTargetResult.Successful || result == UploadTargetResult.AlreadyUploaded));
                AppendNonZeroStatement(report, "restError", TargetResults.Values.Count(result => result == UploadTargetResult.RestfulException));
                AppendNonZeroStatement(report, "genError", TargetResults.Values.Count(result => result == UploadTargetResult.GeneralException));
                AppendNonZeroStatement(report, "canceled", TargetResults.Values.Count(result => result == UploadTargetResult.Canceled));
                var unusedCount = TargetResults.Values.Count(result => result == UploadTargetResult.NotStarted);
                var overflowCount = TargetResults.Count - fragmentCount;
                AppendNonZeroStatement(report, "not used", unusedCount);
                // Overflow is the surplus of targets over fragments, and the percentage is the
                // share of that surplus that was used anyway. Example: 10 targets for 6 fragments
                // gives 4; with 1 target unused, (4 - 1) * 100 / 4 = 75%. A negative surplus never
                // passes the first test, and the nonzero test avoids dividing by zero.
                if (overflowCount >= unusedCount && overflowCount != 0)
                {
                    // only display when there were more targets than fragments
                    report.AppendFormat(", {0}% overflow", ((overflowCount - unusedCount) * 100) / overflowCount);
                }
                report.AppendFormat("; {0} fragments", fragmentCount);
                AppendNonZeroStatement(report, "success", (int)SuccessCount);
                AppendNonZeroStatement(report, "fail", (int)FailureCount);
                AppendNonZeroStatement(report, "409s", (int)SkipCount);
                // Any failed fragment makes this a warning. A clean set instead restarts the
                // consecutive-failure chain.
                if (FailureCount > 0)
                {
                    log.Warn(report);
                }
                else
                {
                    // if there were no failures, reset the failure chain
                    Interlocked.Exchange(ref consecutiveFailures, 0);
                    log.Info(report);
                }
                if (log.IsDebugEnabled)
                {
                    var details = new List<string>(from result in TargetResults select string.Format("{0}->{1}", result.Key, result.Value));
                    log.DebugFormat("Target set {0} results: {1}", setId, string.Join(", ", details.ToArray()));
                }
            }
        }

        /// <summary>
        /// Keeps zero counts out of the report by appending ", &lt;value&gt; &lt;label&gt;" only
        /// for positive values.
        /// </summary>
        private static void AppendNonZeroStatement(StringBuilder message, string label, int value)
        {
            if (value > 0)
            {
                message.AppendFormat(", {0} {1}", value, label);
            }
        }

        public override string ToString()
        {
            return string.Format("upload target set {0}: {1} available for {2} fragments ({3} pending)", setId, TargetResults.Count, fragmentCount, pendingCount);
        }
    }
}
