/*
 * Keeps per-interval contribution metric snapshots keyed by time and combines them with current
 * cumulative counters into totals over a sliding time window. Each GetMetricsInTimeWindow call
 * gathers the counters since service start and stores the difference from the previous call as a
 * snapshot. It then builds the window total from the cumulative counters, adding snapshots from
 * before this start and subtracting expired ones. Snapshots are saved to and restored from a
 * binary stats file in the cache folder, so a restart keeps the history inside the window.
 * InitializeFromCache must run before the first window call.
 */
using Velvarel.Control.Client.Model;
using Velvarel.Control.Client.Model.Serializer;
using Velvarel.Core;
using Velvarel.Core.FS;
using Velvarel.Core.Http;
using Velvarel.Core.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velvarel.Storage.Node.Contribution
{
    class ContributionMetricStore
    {
        public const string StatsFilename = "stats.bin";
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(ContributionMetricStore));
        private readonly string statsFilePath;
        private readonly TimeSpan timeWindow;
        private readonly DateTime serviceStartTime;
        /// <summary>
        /// Cumulative metrics from the previous GetMetricsInTimeWindow call; null until the first
        /// call, which makes that first snapshot cover everything since service start.
        /// </summary>
        private ContributionMetrics lastSnapshotSinceStartup;

        public ContributionMetricStore(DateTime serviceStartTime, string cacheFolder, TimeSpan timeWindow)
        {
            this.serviceStartTime = serviceStartTime;
            this.statsFilePath = Path.Combine(cacheFolder, StatsFilename);
            this.timeWindow = timeWindow;
            MetricSnapshots = new Dictionary<DateTime, ContributionMetrics>();
        }

        /// <summary>
        /// Each value is a delta covering the time between the previous snapshot and its key.
        /// Snapshots loaded by InitializeFromCache normally carry keys before serviceStartTime.
        /// </summary>
        internal Dictionary<DateTime, ContributionMetrics> MetricSnapshots { get; private set; }

        public ContributionMetrics GetMetricsInTimeWindow(DateTime currentTime, FragmentService.Statistics fragmentStats, HttpServer.Statistics httpStats, Registrar.Statistics heartbeatStats, bool printStats = false)
        {
            ContributionMetrics currentSinceStartup = GatherMetricsSinceStartup(currentTime, fragmentStats, httpStats, heartbeatStats);

            ContributionMetrics currentInWindow;
            if (lastSnapshotSinceStartup == null)
            {
                currentInWindow = currentSinceStartup;
            }
            else
            {
                // The delta is the current cumulative minus the previous cumulative; e.g. 10 PUTs
                // received at the last call and 14 now gives a snapshot with 4.
                currentInWindow = new ContributionMetrics(currentSinceStartup);
                currentInWindow.Subtract(lastSnapshotSinceStartup);
            }

            if (printStats)
            {
                Log.InfoFormat("Heartbeat stats. PUTs: {0}/{1} successful, {2} bytes transferred; GETs: {3}/{4} successful, {5} bytes transferred",
                                                                            currentInWindow.PutsSuccessful, currentInWindow.PutsReceived, currentInWindow.PutsBytesTransferred, currentInWindow.GetsSuccessful, currentInWindow.GetsReceived, currentInWindow.GetsBytesTransferred);
            }

            // Dictionary.Add throws if two calls pass the same currentTime.
            MetricSnapshots.Add(currentTime, currentInWindow);
            lastSnapshotSinceStartup = currentSinceStartup;

            List<DateTime> expiredSnapshots = new List<DateTime>();
            // The window total starts from all counts since startup; since-startup snapshots
            // inside the window are already in it and are not added again.
            ContributionMetrics metricsInWindow = new ContributionMetrics(currentSinceStartup);
            DateTime oldestTimeAllowed = currentTime - timeWindow;
            foreach (var keyValuePair in MetricSnapshots)
            {
                // Cached snapshots from before this start that are still inside the window are
                // added. E.g. with a 24-hour window, a start 2 hours ago, 3 PUTs since start and a
                // cached 10-hour-old snapshot of 5 PUTs, the result is 8.
                if (keyValuePair.Key > oldestTimeAllowed && keyValuePair.Key < serviceStartTime)
                {
                    metricsInWindow.Add(keyValuePair.Value);
                }
                else if (keyValuePair.Key < oldestTimeAllowed)
                {
                    // When the service has run longer than the window, expired snapshots are still
                    // part of the since-startup count, so they are subtracted and kept, because
                    // each later call starts again from the full since-startup count. E.g. after
                    // 30 hours of running with a 24-hour window, a 28-hour-old snapshot of 4 PUTs
                    // is subtracted.
                    if (serviceStartTime < oldestTimeAllowed)
                    {
                        metricsInWindow.Subtract(keyValuePair.Value);
                    }
                    else
                    {
                        // Otherwise the service started inside the window, so expired snapshots
                        // are not in the cumulative count and can be dropped; removal waits until
                        // after the loop because the dictionary cannot change while it is being
                        // enumerated.
                        expiredSnapshots.Add(keyValuePair.Key);
                    }
                }
            }

            foreach (DateTime key in expiredSnapshots)
            {
                MetricSnapshots.Remove(key);
            }

            return metricsInWindow;
        }

        /// <summary>
        /// Throws if any snapshot already exists, so it must run before the first
        /// GetMetricsInTimeWindow. Returns false when the file is missing, when its content is not
        /// the expected layout, or when reading fails with a non-fatal exception, which is logged;
        /// fatal exceptions propagate.
        /// </summary>
        public bool InitializeFromCache(DateTime currentTime)
        {
            if (MetricSnapshots.Count > 0)
            {
                throw new InvalidOperationException("Metric store already initialized");
            }

            try
            {
                if (File.Exists(statsFilePath))
                {
                    using (System.IO.Stream stream = File.Open(statsFilePath, FileMode.Open, FileAccess.Read))
                    using (ModelBinaryReader reader = new ModelBinaryReader(stream))
                    {
                        return Read(reader, currentTime);
                    }
                }

                return false;
            }
            catch (Exception e)
            {
                if (e.IsFatal())
                {
                    throw;
                }

                Log.WarnFormat("Could not read from the stats cache: {0}", e.Message);

                return false;
            }
        }

        /// <summary>
        /// FileMode.Create replaces any earlier file, and only snapshots inside the window ending
        /// at currentTime are written. Non-fatal failures are logged and return false.
        /// </summary>
        public bool WriteToCache(DateTime currentTime)
        {
            try
            {
                using (System.IO.Stream stream = File.Open(statsFilePath, FileMode.Create, FileAccess.Write))
                using (ModelBinaryWriter writer = new ModelBinaryWriter(stream))
                {
                    return Write(writer, currentTime);
                }
            }
            catch (Exception e)
            {
                if (e.IsFatal())
                {
                    throw;
                }

                Log.WarnFormat("Could not write to the stats cache: {0}", e.Message);

                return false;
            }
        }

        /// <summary>
        /// RunningTimeSeconds is the time since serviceStartTime; e.g. a start 90 minutes before
        /// currentTime gives 5400.
        /// </summary>
        private ContributionMetrics GatherMetricsSinceStartup(DateTime currentTime, FragmentService.Statistics fragmentStats, HttpServer.Statistics httpStats, Registrar.Statistics heartbeatStats)
        {
            TimeSpan timeSpan = currentTime - serviceStartTime;
            // HttpThreadsPerRequest divides the process thread count by the current request count
            // and is 0 when no request is in progress, which avoids a division by zero. The
            // enable-port fields become true when their counters are above zero.
            return new ContributionMetrics()
            {
                RunningTimeSeconds = timeSpan.TotalSeconds,
                GetsReceived = fragmentStats.Get.Total.Attempted,
                GetsInProgress = fragmentStats.Get.Total.InProgress,
                GetsSuccessful = fragmentStats.Get.Total.Successful,
                GetsBytesTransferred = fragmentStats.Get.Total.BytesTransferred,
                PutsReceived = fragmentStats.Put.Total.Attempted,
                PutsInProgress = fragmentStats.Put.Total.InProgress,
                PutsIgnored = fragmentStats.Put.Total.Ignored,
                PutsSuccessful = fragmentStats.Put.Total.Successful,
                PutsBytesTransferred = fragmentStats.Put.Total.BytesTransferred,
                HttpTotalRequests = httpStats.TotalRequests,
                HttpTotalRequestsSuccessful = httpStats.TotalRequestsSuccessful,
                HttpTotalRequestsAborted = httpStats.TotalRequestsAborted,
                HttpTotalRequestsBusy = httpStats.TotalRequestsBusy,
                HttpTotalRequestsFailed = httpStats.TotalRequestsFailed,
                HttpTotalRequestsDrained = httpStats.TotalRequestsDrained,
                HttpTotalBytesDrained = httpStats.TotalBytesDrained,
                HttpAverageQueueTime = httpStats.QueueTime.Average.TotalMilliseconds,
                HttpAverageProcessingTime = httpStats.ProcessTime.Average.TotalMilliseconds,
                HttpThreadsPerRequest = httpStats.CurrentRequests > 0 ? Core.Util.CountThreads() / httpStats.CurrentRequests : 0,
                GetAvailabilityRequests = (long)fragmentStats.Get.GetCounter(TransferReason.Availability).Attempted,
                GetAvailabilityBytesTransferred = fragmentStats.Get.GetCounter(TransferReason.Availability).BytesTransferred,
                GetBlockRecoveryRequests = (long)fragmentStats.Get.GetCounter(TransferReason.BlockRecovery).Attempted,
                GetBlockRecoveryBytesTransferred = fragmentStats.Get.GetCounter(TransferReason.BlockRecovery).BytesTransferred,
                GetSyncRequests = (long)fragmentStats.Get.GetCounter(TransferReason.VelvarelSharedDataSync).Attempted,
                GetSyncBytesTransferred = fragmentStats.Get.GetCounter(TransferReason.VelvarelSharedDataSync).BytesTransferred,
                PutAvailabilityRequests = (long)fragmentStats.Put.GetCounter(TransferReason.Availability).Attempted,
                PutAvailabilityBytesTransferred = fragmentStats.Put.GetCounter(TransferReason.Availability).BytesTransferred,
                PutBlockRecoveryRequests = (long)fragmentStats.Put.GetCounter(TransferReason.BlockRecovery).Attempted,
                PutBlockRecoveryBytesTransferred = fragmentStats.Put.GetCounter(TransferReason.BlockRecovery).BytesTransferred,
                PutFileRecoveryRequests = (long)fragmentStats.Put.GetCounter(TransferReason.FileRecovery).Attempted,
                PutFileRecoveryBytesTransferred = fragmentStats.Put.GetCounter(TransferReason.FileRecovery).BytesTransferred,
                PutSyncRequests = (long)fragmentStats.Put.GetCounter(TransferReason.VelvarelSharedDataSync).Attempted,
                PutSyncBytesTransferred = fragmentStats.Put.GetCounter(TransferReason.VelvarelSharedDataSync).BytesTransferred,
                PutSeedPlacementRequests = (long)fragmentStats.Put.GetCounter(TransferReason.SeedPlacement).Attempted,
                PutSeedPlacementBytesTransferred = fragmentStats.Put.GetCounter(TransferReason.SeedPlacement).BytesTransferred,
                EnablePortSuccess = heartbeatStats.EnablePortSuccessCount > 0,
                EnablePortFailed = heartbeatStats.EnablePortFailedCount > 0,
                EnablePortConflict = heartbeatStats.EnablePortConflictCount > 0,
                EnablePortPrivateNetwork = heartbeatStats.EnablePortOnPrivateNetworkCount > 0,
                EnablePortNoDevices = heartbeatStats.NoDevicesDiscoveredCount > 0,
                UpnpDeviceCount = heartbeatStats.UpnpDeviceCount,
                PmpDeviceCount = heartbeatStats.PmpDeviceCount,
                BcheckTestsReceived = heartbeatStats.TaskStats.BcheckTestsReceived,
                BcheckTestsSuccessful = heartbeatStats.TaskStats.BcheckTestsSuccessful,
                BcheckTestsNoEndpoint = heartbeatStats.TaskStats.BcheckTestsNoEndpoint,
                BcheckTestsPutFailed = heartbeatStats.TaskStats.BcheckTestsPutFailed,
                BcheckTestsGetFailed = heartbeatStats.TaskStats.BcheckTestsGetFailed,
                BcheckTestsFailedReport = heartbeatStats.TaskStats.BcheckTestsFailedReport,
                RecoverBlocksReceived = heartbeatStats.TaskStats.RecoverBlocksReceived,
                RecoverBlocksSuccessful = heartbeatStats.TaskStats.RecoverBlocksSuccessful,
                RecoverBlocksCancelled = heartbeatStats.TaskStats.RecoverBlocksCancelled,
                RecoverBlocksFragmentsRepaired = heartbeatStats.TaskStats.RecoverBlocksFragmentsRepaired,
                RecoverBlocksIgnored = heartbeatStats.TaskStats.RecoverBlocksIgnored,
                RecoverBlocksNotNeeded = heartbeatStats.TaskStats.RecoverBlocksNotNeeded,
                RecoverBlockErrors = heartbeatStats.TaskStats.RecoverBlockErrors,
            };
        }

        /// <summary>
        /// Expects a struct holding only field 1, a dictionary of time to metrics; any other field
        /// ID, or field 1 of another type, makes it return false. Every entry is deserialized to
        /// keep the reader in step, but only those newer than currentTime minus the window are
        /// kept.
        /// </summary>
        private bool Read(ModelReader reader, DateTime currentTime)
        {
            reader.ReadStructBegin();

            while (true)
            {
                ModelField field = reader.ReadFieldBegin();

                if (field.Type == ModelType.Stop)
                {
                    break;
                }

                switch (field.Id)
                {
                    case 1:
                    {
                        if (field.Type == ModelType.Dictionary)
                        {
                            ModelDictionary value = reader.ReadDictionaryBegin();
                            var serializer = new ContributionMetricsSerializer();
                            // Replaces the empty dictionary from the constructor, sized to the
                            // stored count.
                            MetricSnapshots = new Dictionary<DateTime, ContributionMetrics>(value.Count);

                            Log.DebugFormat("Reading {0} metric snapshots from the cache", value.Count);
                            for (int i = 0; i < value.Count; i++)
                            {
                                DateTime t = reader.ReadDateTime();
                                ContributionMetrics metrics = new ContributionMetrics();
                                serializer.Deserialize(reader, metrics);
                                if (t > currentTime - timeWindow)
                                {
                                    MetricSnapshots.Add(t, metrics);
                                }
                            }
                        }
                        else
                        {
                            return false;
                        }

                        break;
                    }
                    default:
                    {
                        return false;
                    }
                }

                reader.ReadFieldEnd();
            }

            reader.ReadStructEnd();
            return true;
        }

        /// <summary>
        /// Writes the layout Read expects: one dictionary field with ID 1, followed by a stop
        /// field.
        /// </summary>
        private bool Write(ModelWriter writer, DateTime currentTime)
        {
            writer.WriteStructBegin(default(ModelStruct));

            writer.WriteFieldBegin(new ModelField("metrics", 1, ModelType.Dictionary));
            // The count uses the same filter as the loop below, so the dictionary header matches
            // the entries written.
            int metricsInTimeWindow = MetricSnapshots.Count(metric => metric.Key > currentTime - timeWindow);
            writer.WriteDictionaryBegin(new ModelDictionary(metricsInTimeWindow, ModelType.DateTime, ModelType.Struct));

            var serializer = new ContributionMetricsSerializer();
            Log.DebugFormat("Writing {0} metric snapshots to the cache", metricsInTimeWindow);
            foreach (var keyValuePair in MetricSnapshots)
            {
                if (keyValuePair.Key > currentTime - timeWindow)
                {
                    writer.WriteDateTime(keyValuePair.Key);
                    serializer.Serialize(writer, keyValuePair.Value);
                }
            }

            writer.WriteDictionaryEnd();
            writer.WriteFieldEnd();

            writer.WriteFieldStop();
            writer.WriteStructEnd();

            return true;
        }
    }
}
