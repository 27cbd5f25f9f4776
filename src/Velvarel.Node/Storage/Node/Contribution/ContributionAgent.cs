/*
 * Runs fragment contribution in the background by supplying three workers to the BackgroundAgent
 * base: an importer of new arrivals, a periodic refresher and a seed placer. All three share one
 * FragmentConfirmer built from the cloud client. The workers exist only after the base calls
 * InitializeWorkers, so statistics fall back to empty ones before that. Two internal methods run a
 * one-off import or a full refresh with their own short-lived objects, apart from the workers.
 */
using Velvarel.Control.Client;
using Velvarel.Node.Contribution.Seeding;
using System;
using System.Collections.Generic;

namespace Velvarel.Storage.Node.Contribution
{
    internal sealed class ContributionAgent : BackgroundAgent
    {
        private const int PlacementQueueLimit = 2;
        /// <summary>
        /// Refresh period given to the background refresher; ConfirmAllFragments passes the same
        /// ten days as a literal.
        /// </summary>
        private static readonly TimeSpan FragmentRefreshPeriod = TimeSpan.FromDays(10);

        private readonly FragmentFileStore fileStore;
        private readonly uint concurrentPlacement;
        private readonly FragmentConfirmer confirmer;
        private readonly ICloudControlClient cloudClient;
        private readonly string testFragmentConfirmAction;

        private FragmentImporter importer;
        private SeedPlacer seedPlacer;
        private FragmentRefresher refresher;

        /// <summary>
        /// Only the client and file store are null-checked; the confirmer is created here, so it
        /// exists and keeps its statistics before any worker does.
        /// </summary>
        public ContributionAgent(
            ICloudControlClient cloudClient, 
            FragmentFileStore fileStore, 
            uint concurrentPlacement,
            string testFragmentConfirmAction)
            : base(60, 600)
        {
            if (cloudClient == null)
            {
                throw new ArgumentNullException("cloudClient", "cloud control client required");
            }

            if (fileStore == null)
            {
                throw new ArgumentNullException("fileStore", "file store instance required");
            }

            this.cloudClient = cloudClient;
            this.confirmer = new FragmentConfirmer(cloudClient);
            this.fileStore = fileStore;
            this.concurrentPlacement = concurrentPlacement;
            this.testFragmentConfirmAction = testFragmentConfirmAction;
        }

        internal class Statistics
        {
            public FragmentConfirmer.Statistics ConfirmStatistics { get; set; }
            public FragmentImporter.Statistics ImportStatistics { get; set; }
            public FragmentRefresher.Statistics RefreshStatistics { get; set; }
            public SeedPlacer.Statistics SeedStatistics { get; set; }
        }

        /// <summary>
        /// Builds a fresh Statistics on each read; the confirmer statistics are always live, while
        /// the others are empty placeholders until InitializeWorkers has run.
        /// </summary>
        internal Statistics CurrentStatistics
        {
            get
            {
                return new Statistics
                {
                    ConfirmStatistics = confirmer.CurrentStatistics,
                    ImportStatistics = importer == null ? new FragmentImporter.Statistics(null) : importer.CurrentStatistics,
                    RefreshStatistics = refresher == null ? new FragmentRefresher.Statistics(null) : refresher.CurrentStatistics,
                    SeedStatistics = seedPlacer == null ? new SeedPlacer.Statistics() : seedPlacer.CurrentStatistics
                };
            }
        }

        internal void ImportNewFragments()
        {
            // A local importer separate from the worker field, so its own statistics do not appear
            // in CurrentStatistics, though its confirmations still go through the shared
            // confirmer. It passes zero for the last two arguments where the worker uses one hour
            // and 2000.
            var importer = new FragmentImporter(
                fileStore,
                confirmer,
                testFragmentConfirmAction,
                TimeSpan.FromHours(0),
                0);

            importer.ImportNewArrivals();
        }

        internal void ConfirmAllFragments()
        {
            // The refresher is disposed when the full pass returns or throws.
            using (var refresher = new FragmentRefresher(fileStore, confirmer, TimeSpan.FromDays(10), TimeSpan.Zero))
            {
                refresher.RefreshAllFragments();
            }
        }

        /// <summary>
        /// The refresher and seed placer are disposed and cleared; base.Dispose runs in finally, so
        /// the base is disposed even if one of them throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (refresher != null)
                {
                    refresher.Dispose();
                    refresher = null;
                }

                if (seedPlacer != null)
                {
                    seedPlacer.Dispose();
                    seedPlacer = null;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        protected override ICollection<IBackgroundWorker> InitializeWorkers()
        {
            importer = new FragmentImporter(
                fileStore,
                confirmer,
                testFragmentConfirmAction,
                TimeSpan.FromHours(1),
                2000);

            refresher = new FragmentRefresher(
                fileStore,
                confirmer,
                FragmentRefreshPeriod,
                TimeSpan.FromMinutes(5));

            seedPlacer = new SeedPlacer(
                cloudClient,
                fileStore,
                PlacementQueueLimit,
                (int)concurrentPlacement);

            // The fields keep references to these same instances for statistics, disposal and
            // SessionRequired.
            return new List<IBackgroundWorker> { importer, refresher, seedPlacer };
        }

        protected override bool SessionRequired(IBackgroundWorker worker)
        {
            // Every worker needs a session except the seed placer, which needs one only while its
            // PlacementRequired is true.
            return worker != seedPlacer || seedPlacer.PlacementRequired;
        }
    }
}
