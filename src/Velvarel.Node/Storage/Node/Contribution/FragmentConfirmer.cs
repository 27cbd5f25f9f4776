using System;
using System.Collections.Generic;
using System.Threading;
using log4net;
using Velvarel.Control.Client;
using Velvarel.Control.Client.Model;
using Velvarel.Core.Asynchronous;
using Velvarel.Core.Log;
using Velvarel.Core.Rest;

namespace Velvarel.Storage.Node.Contribution
{
    public partial class FragmentConfirmer : IFragmentConfirmer
    {
        public class Statistics
        {
            public long BatchesAttempted { get; set; }
            public long BatchesSucceeded { get; set; }
            public long RetryCount { get; set; }
            public long MaxRetriesPerBatch { get; set; }

            public long RetriesWaiting { get; set; }
        }

        private static readonly TimeSpan InitialRetryInterval = TimeSpan.FromSeconds(1);
        private static readonly ILog Log = LogManager.GetLogger(typeof(FragmentConfirmer));
        private static readonly Random Random = new Random();
        /// <summary>
        /// Static, so these limits are shared by every instance.
        /// </summary>
        private static uint batchSizeLimit = (uint)ThrottleConstants.ConfirmBatchSizeLimit;
        private static TimeSpan backoffLimit = TimeSpan.FromSeconds(ThrottleConstants.ConfirmBackoffLimit);

        private const int RetryLimit = 5;

        private ICloudControlClient cloudClient;

        private long batchesAttempted = 0;
        private long batchesSucceeded = 0;
        private long retryCount = 0;
        private long maxRetriesPerBatch = 0;

        private long retriesWaiting = 0;
        
        private object guard = new object();

        public FragmentConfirmer(ICloudControlClient cloudClient)
        {
            this.cloudClient = cloudClient;
        }

        public static uint ConfirmBatchSizeLimit
        {
            private get { return batchSizeLimit; }
            set
            {
                // Zero restores the default.
                if (value > 0)
                {
                    batchSizeLimit = value;
                }
                else
                {
                    batchSizeLimit = (uint)ThrottleConstants.ConfirmBatchSizeLimit;
                }
            }
        }

        public static TimeSpan ConfirmBackoffLimit
        {
            private get { return backoffLimit; }
            set
            {
                // Values of one second or less restore the default.
                backoffLimit = value.TotalSeconds > 1 ? value : TimeSpan.FromSeconds(ThrottleConstants.ConfirmBackoffLimit);
            }
        }

        public uint BatchSizeLimit { get { return ConfirmBatchSizeLimit; } }

        public Statistics CurrentStatistics
        {
            get
            {
                // Fields are read without a lock, so the values in one snapshot may come from
                // different moments.
                return new Statistics
                    {
                        BatchesAttempted = batchesAttempted,
                        BatchesSucceeded = batchesSucceeded,
                        RetryCount = retryCount,
                        MaxRetriesPerBatch = maxRetriesPerBatch,
                        RetriesWaiting = retriesWaiting,
                    };
            }
        }

        /// <summary>
        /// Confirms store or delete for a batch of fragment IDs.  For stores, if the fragment has already
        /// been overwritten by a different client, the delete token will be returned.  For deletes, if the
        /// fragment has not been overwritten, the store will be made permanent.  The
        /// dictionary returned corresponds with the input list of fragment hashes.
        /// </summary>
        /// <param name="fragmentsToConfirm">Fragments to confirm.</param>
        public Dictionary<FragmentId, FragmentConfirmResult> ConfirmFragments(List<FragmentId> fragmentsToConfirm)
        {
            return Async<Dictionary<FragmentId, FragmentConfirmResult>>.Execute(
                confirmRunner => ConfirmFragmentsAsync(confirmRunner, fragmentsToConfirm));
        }

        /// <summary>
        /// Resends confirmations for a batch of fragment IDs.  This method uses a special call
        /// on the cloud client, and doesn't treat any result as a failure.
        /// </summary>
        /// <param name="fragmentsToConfirm">Fragments to confirm.</param>
        public Dictionary<FragmentId, FragmentConfirmResult> ReconfirmFragments(List<FragmentId> fragmentsToConfirm)
        {
            return Async<Dictionary<FragmentId, FragmentConfirmResult>>.Execute(
                confirmRunner => ReconfirmFragmentsAsync(confirmRunner, fragmentsToConfirm));
        }

        /// <summary>
        /// Confirms store or delete for a batch of fragment IDs.  For stores, if the fragment has already
        /// been overwritten by a different client, the delete token will be returned.  For deletes, if the
        /// fragment has not been overwritten, the store will be made permanent.  The
        /// dictionary returned corresponds with the input list of fragment hashes.
        /// </summary>
        /// <param name="outer">Async wrapper for this call.</param>
        /// <param name="fragmentsToConfirm">List of fragment IDs to confirm.</param>
        /// <param name="beginMethod">Which version of BeginConfirmFragments to call.</param>
        /// <param name="endMethod">Which version of EndConfirmFragments to call.</param>
        private IEnumerator<IAsyncResult> ConfirmFragmentsAsync(
            Async<Dictionary<FragmentId, FragmentConfirmResult>> outer,
            List<FragmentId> fragmentsToConfirm, 
            Func<IList<FragmentId>, AsyncCallback, object, IAsyncResult> beginMethod,
            Func<IAsyncResult, IList<FragmentConfirmResult>> endMethod)
        {
            Interlocked.Increment(ref this.batchesAttempted);

            // A duplicate reference in the input keeps its last FragmentId.
            var fragHashesByRef = new Dictionary<FragmentReference, FragmentId>(fragmentsToConfirm.Count);
            foreach (FragmentId fragHash in fragmentsToConfirm)
            {
                var fragRef = new FragmentReference
                {
                    LegacyBlockId = fragHash.LegacyBlockId,
                    BlockId = fragHash.BlockId,
                    FragmentNumber = fragHash.FragmentNumber,
                };

                fragHashesByRef[fragRef] = fragHash;
            }

            TimeSpan retryInterval = InitialRetryInterval;
            long retriesForThisBatch = 0;
            IList<FragmentConfirmResult> fragResults;
            do
            {
                // The whole list is sent on every attempt.
                yield return beginMethod(fragmentsToConfirm, outer.Callback, null);
                try
                {
                    fragResults = endMethod(outer.DequeueAsyncResult());                    

                    Interlocked.Increment(ref this.batchesSucceeded);

                    // The compare and update are not atomic on their own, so they share a lock.
                    lock (guard)
                    {
                        if (retriesForThisBatch > maxRetriesPerBatch)
                        {
                            maxRetriesPerBatch = retriesForThisBatch;
                        }
                    }

                    break;
                }
                catch (RestfulException ex)
                {
                    // HTTP statuses other than 500 and 503 are rethrown at once; other
                    // RestfulException statuses are retried. Exceptions of other types propagate
                    // without retry. The count is checked before it is incremented, so a batch
                    // makes at most 7 calls.
                    if ((ex.Status == RestfulStatus.HttpStatus &&
                        ex.StatusCode != System.Net.HttpStatusCode.InternalServerError &&
                        ex.StatusCode != System.Net.HttpStatusCode.ServiceUnavailable) ||
                        retriesForThisBatch > RetryLimit)
                    {
                        throw;
                    }

                    ExceptionLogger.WarnWithException(Log, ex, "caught non-fatal exception confirming fragments, backing off to retry later.");
                }

                ++retriesForThisBatch;
                Interlocked.Increment(ref this.retryCount);
                // The interval doubles before the first wait, so waits go 2s, 4s, 8s and so on. It
                // can pass the limit once: with a 10s limit it goes 8s, then 16s, and stays at
                // 16s.
                if (retryInterval < ConfirmBackoffLimit)
                {
                    retryInterval += retryInterval;
                }

                double intervalMilliseconds = retryInterval.TotalMilliseconds;
                // Each wait varies by up to 10% either way: 2000 ms becomes 1800 to 2200 ms.
                double timeToWait = intervalMilliseconds * (0.9 + (0.2 * Random.NextDouble()));
                Interlocked.Increment(ref this.retriesWaiting);
                try
                {
                    yield return AsyncSleep.BeginSleep((int)timeToWait, outer.Callback, null);
                    AsyncSleep.EndSleep(outer.DequeueAsyncResult());
                }
                finally
                {
                    // Counts only callers currently sleeping; the finally undoes the increment
                    // even if the sleep throws or the enumerator is disposed.
                    Interlocked.Decrement(ref this.retriesWaiting);
                }
            } while (true);

            Dictionary<FragmentId, FragmentConfirmResult> confirmResults =
                new Dictionary<FragmentId, FragmentConfirmResult>(fragmentsToConfirm.Count);

            // Results whose reference was not sent are dropped, and fragments without a result are
            // missing from the dictionary.
            foreach (FragmentConfirmResult fragResult in fragResults)
            {
                var fragRef = new FragmentReference
                {
                    LegacyBlockId = fragResult.LegacyBlockId,
                    BlockId = fragResult.BlockId,
                    FragmentNumber = fragResult.FragmentNumber,
                };

                FragmentId fragHash;
                if (fragHashesByRef.TryGetValue(fragRef, out fragHash))
                {
                    confirmResults[fragHash] = fragResult;
                }
            }

            outer.Return = confirmResults;
        }
    }
}
