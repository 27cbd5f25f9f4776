/*
 * Moves fragments out of the arrivals storage by asking the confirmer, batch by batch, what to do
 * with each one and then carrying out the answer. A run is throttled by elapsed time and by growth
 * in the arrivals count. It then lists the arrivals, splits them into batches sized by the
 * confirmer's limit, awaits each batch's confirmation and passes the results to
 * ConfirmFragmentResults, which deletes, keeps or moves each fragment. Counters are updated as
 * batches finish, response counts are merged in at the end, and readers get a clone.
 */
using System;
using System.Collections.Generic;
using log4net;
using Velvarel.Control.Client.Model;
using Velvarel.Core;
using Velvarel.Core.Asynchronous;

namespace Velvarel.Storage.Node.Contribution
{
    public class FragmentImporter : IBackgroundWorker
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FragmentImporter));

        /// <summary>
        /// Pending and imported are counts of fragments, not of batches.
        /// </summary>
        public class Statistics
        {
            public Statistics(ConfirmResponseStatistics confirmStats = null)
            {
                ConfirmResponses = confirmStats ?? new ConfirmResponseStatistics();
            }

            public uint ImportsPending { get; set; }

            public uint FragmentsImported { get; set; }

            /// <summary>
            /// This describes the response of individual fragment batch operations.
            /// </summary>
            public ConfirmResponseStatistics ConfirmResponses { get; private set; }

            /// <summary>
            /// The nested response counts are cloned as well, so a snapshot handed out does not
            /// change as later imports add to the live object.
            /// </summary>
            public Statistics Clone()
            {
                return new Statistics
                    {
                        ImportsPending = ImportsPending,
                        FragmentsImported = FragmentsImported,
                        ConfirmResponses = ConfirmResponses.Clone()
                    };
            }
        }

        private readonly FragmentFileStore fileStore;
        private readonly IFragmentConfirmer confirmer;
        private readonly string testFragmentConfirmAction;
        private readonly int importTriggerCount;
        private readonly TimeSpan minTimeBetweenImports;
        /// <summary>
        /// Live counters owned by this importer, updated during a run and only handed out through
        /// clones.
        /// </summary>
        private readonly Statistics stats = new Statistics();
        /// <summary>
        /// Arrivals count seen at the start of the last run that was not skipped; together with
        /// importTriggerCount it decides whether enough new arrivals have come in.
        /// </summary>
        private int arrivalStoreCountSnapshot;

        /// <summary>
        /// MinValue means no run has happened yet, which disables both throttling checks so the
        /// first run always proceeds.
        /// </summary>
        private DateTime lastImportTime = DateTime.MinValue;

        public FragmentImporter(FragmentFileStore fileStore, IFragmentConfirmer confirmer, string testFragmentConfirmAction, TimeSpan minTimeBetweenImports, int importTriggerCount)
        {
            if (fileStore == null)
            {
                throw new ArgumentNullException("fileStore", "file store instance required");
            }

            if (confirmer == null)
            {
                throw new ArgumentNullException("confirmer", "fragment confirmer instance required");
            }

            this.fileStore = fileStore;
            this.confirmer = confirmer;
            this.testFragmentConfirmAction = testFragmentConfirmAction;
            this.minTimeBetweenImports = minTimeBetweenImports;
            this.importTriggerCount = importTriggerCount;
        }

        public Statistics CurrentStatistics { get { return stats.Clone(); } }

        /// <summary>
        /// Returns the import iterator for a caller that drives it asynchronously;
        /// ImportNewArrivals instead hands the same iterator to Async.Execute.
        /// </summary>
        public IEnumerator<IAsyncResult> BeginExecute(Async outer)
        {
            return ImportNewArrivalsAsync(outer);
        }

        /// <summary>
        /// Imports all new fragments that have arrived.  A new arrival is defined as any fragment that exists
        /// in the arrivals storage.
        /// </summary>
        public void ImportNewArrivals()
        {
            Async.Execute(ImportNewArrivalsAsync);
        }

        private IEnumerator<IAsyncResult> ImportNewArrivalsAsync(Async outer)
        {
            int arrivalStoreCount = fileStore.ArrivalsFileStore.ArrivalCount;

            // A later run is skipped if too little time has passed or too few arrivals have been
            // added since the snapshot. Example: with a snapshot of 100 and a trigger count of 50,
            // a current count of 140 is skipped because 150 > 140, while a count of 150 proceeds.
            if (this.lastImportTime != DateTime.MinValue &&
                (DateTime.UtcNow - this.lastImportTime < this.minTimeBetweenImports ||
                (this.arrivalStoreCountSnapshot + importTriggerCount > arrivalStoreCount)))
            {
                Log.DebugFormat("Skipping the fragment import. LastImport={0}, LastArrivalCount={1}, CurrentArrivalCount={2}", this.lastImportTime, this.arrivalStoreCountSnapshot, arrivalStoreCount);
                yield break;
            }

            Log.Info("looking for newly arrived fragments...");
            {
                // The time and snapshot are recorded before listing, so a run that finds nothing
                // still restarts the throttling window.
                this.lastImportTime = DateTime.UtcNow;
                this.arrivalStoreCountSnapshot = arrivalStoreCount;

                List<FragmentId> arrivals = fileStore.ArrivalsFileStore.ListNewArrivals();
                int arrivalsCount = arrivals.Count;

                if (arrivalsCount == 0)
                {
                    Log.Info("no arrivals found");
                    yield break;
                }

                ConfirmResponseStatistics confirmStats = new ConfirmResponseStatistics();
                // Pending starts at the full arrivals count and drops by each batch's size as that
                // batch finishes.
                stats.ImportsPending = (uint)arrivalsCount;

                try
                {
                    // Chunks are sized by the confirmer's batch size limit, and each chunk is
                    // confirmed and handled before the next one is sent.
                    foreach (var fragIdChunk in arrivals.Split((int)confirmer.BatchSizeLimit))
                    {
                        // Split returns IEnumerable so need to convert to ICollection
                        List<FragmentId> fragIdList = new List<FragmentId>(fragIdChunk);

                        // The confirmer's iterator is started under outer, and this iterator
                        // resumes when its result is queued. An exception from EndExecute ends the
                        // loop, leaving later batches unconfirmed.
                        yield return Async<Dictionary<FragmentId, FragmentConfirmResult>>
                            .BeginExecute(x => confirmer.ConfirmFragmentsAsync(x, fragIdList), outer, null);
                        Dictionary<FragmentId, FragmentConfirmResult> confirmResults =
                            Async<Dictionary<FragmentId, FragmentConfirmResult>>.EndExecute(outer.DequeueAsyncResult());

                        // Every fragment in the batch that was not a failure counts as imported,
                        // including tentative stores, unrecognised instructions and fragments with
                        // no result. For example, a batch of 500 with 3 failed moves or deletes
                        // adds 497.
                        int failures = ConfirmFragmentResults(confirmResults, confirmStats);
                        stats.FragmentsImported += (uint)(fragIdList.Count - failures);
                        stats.ImportsPending -= (uint)fragIdList.Count;
                    }
                }
                finally
                {
                    // Clearing pending in finally keeps the counter from sticking at a partial
                    // value when a confirmation throws.
                    stats.ImportsPending = 0;
                }

                // Response counts are merged only after all batches succeed, so an exception
                // discards the counts of batches already handled.
                stats.ConfirmResponses.Add(confirmStats);

                Log.InfoFormat("imported {0} new arrivals, tentative: {1}, stores: {2}, deletes: {3}.",
                    arrivalsCount.ToString("#,##0"),
                    confirmStats.TentativeStoreCount.ToString("#,##0"),
                    confirmStats.StoreCount.ToString("#,##0"),
                    confirmStats.DeleteCount.ToString("#,##0"));
            }
        }

        /// <summary>
        /// Iterates through the confirmation results completing each operation.
        /// </summary>
        /// <param name="confirmResults">Fragment confirmation results received from the server.</param>
        /// <param name="batchResponses">Keeping track of the different confirmation results.</param>
        /// <returns>Count of the fragments with confirmation issues.</returns>
        private int ConfirmFragmentResults(Dictionary<FragmentId, FragmentConfirmResult> confirmResults, ConfirmResponseStatistics batchResponses)
        {
            int deleteFailures = 0;
            int storeFailures = 0;

            foreach (KeyValuePair<FragmentId, FragmentConfirmResult> fragResult in confirmResults)
            {
                FragmentId fragId = fragResult.Key;
                FragmentConfirmResult confirmResult = fragResult.Value;

                // When the test action is Store, every instruction is overwritten with Store
                // before the switch. This changes the result object itself and sends every
                // fragment to be moved into the store.
                if (testFragmentConfirmAction.Equals("Store"))
                {
                    confirmResult.Instruction = FragmentConfirmResult.ConfirmInstruction.Store;
                }

                switch (confirmResult.Instruction)
                {
                    case FragmentConfirmResult.ConfirmInstruction.Delete:
                        // A delete that fails leaves the fragment in arrivals and is counted as a
                        // failure rather than a delete.
                        if (fileStore.ArrivalsFileStore.DeleteFromStorage(fragId))
                        {
                            ++batchResponses.DeleteCount;
                        }
                        else
                        {
                            ++deleteFailures;
                        }
                        break;

                    // Tentative stores are only counted; the fragment stays in arrivals.
                    case FragmentConfirmResult.ConfirmInstruction.TentativeStore:
                        ++batchResponses.TentativeStoreCount;
                        break;

                    case FragmentConfirmResult.ConfirmInstruction.Store:
                        // The fragment is moved from arrivals into the file store passed in; a
                        // failed move counts as a store failure.
                        if (fileStore.ArrivalsFileStore.MoveFragmentToStore(fragId, fileStore))
                        {
                            ++batchResponses.StoreCount;
                        }
                        else
                        {
                            ++storeFailures;
                        }
                        break;

                    default:
                        // Any other instruction is neither counted nor treated as a failure, so
                        // its fragment stays in arrivals yet still counts as imported by the
                        // caller.
                        continue;
                }
            }

            // Only this sum is returned; the split between store and delete failures appears only
            // in the log.
            int failureCount = storeFailures + deleteFailures;

            if (failureCount > 0)
            {
                Log.ErrorFormat("Failed to handle {0} of {1} fragment import confirmations. {2} stores, {3} deletes",
                                failureCount, confirmResults.Count, storeFailures, deleteFailures);
            }

            return failureCount;
        }
    }
}
