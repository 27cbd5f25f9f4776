/*
 * Runs the sync of each folder mapping that has a cloud folder, using one FolderSync per mapping,
 * on a single worker thread. Start builds the client and the folder list and then starts the
 * worker. Run optionally waits one interval, then syncs the folders one after another, applies the
 * global throttle, optionally runs optimistic recovery, and waits on stopEvent between rounds.
 * Stop takes the worker and folder list under the guard, signals the event, cancels the engines
 * and transfers, waits for the thread and only then disposes the folders. A rejected cloud
 * operation or a pipeline hang raises StopRequired.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using log4net;
using Velvarel.Control.Client;
using Velvarel.Core;
using Velvarel.Core.FS;
using Velvarel.Core.Log;
using Velvarel.Core.Synchronization;
using Velvarel.Node.Api;
using Path = Velvarel.Core.FS.Path;

namespace Velvarel.Node.Sync
{
    /// <summary>
    /// Runs the sync of every folder mapping of the node's settings, one engine per mapping, every interval; the
    /// web UI reads its metrics over IPC.
    /// </summary>
    public sealed class SyncHost : MarshalByRefObject, ISyncClientMetrics, IDisposable
    {
        /// <summary>
        /// Passed to StopRequired handlers as the service's exit code.
        /// </summary>
        private const int ServiceErrorExitCode = 1064;

        private static readonly ILog Log = LogManager.GetLogger(typeof(SyncHost));

        private readonly NodeSettings settings;
        private readonly TimeSpan syncInterval;
        private readonly CloudControlClient cloudControlClient;
        private readonly bool optimisticRecovery;
        private readonly SyncServiceMetrics metrics = new SyncServiceMetrics();
        /// <summary>
        /// Reset by Start and set by Stop. Run waits on it in place of sleeping, so a stop cuts the
        /// interval short.
        /// </summary>
        private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);
        /// <summary>
        /// Protects worker, folders and the shared metrics object.
        /// </summary>
        private readonly object guard = new object();

        private VelvarelClient client;
        /// <summary>
        /// Stop replaces the list rather than clearing it, so a round already running keeps its own
        /// reference.
        /// </summary>
        private List<FolderSync> folders = new List<FolderSync>();
        private Thread worker;

        public SyncHost(NodeSettings settings, int syncIntervalSeconds, CloudControlClient cloudControlClient, bool optimisticRecovery)
        {
            this.settings = settings ?? NodeSettings.Settings;
            this.syncInterval = TimeSpan.FromSeconds(syncIntervalSeconds);
            this.cloudControlClient = cloudControlClient;
            this.optimisticRecovery = optimisticRecovery;
            // Registered for IPC when it is built; Dispose unregisters it.
            IpcHelper.RegisterObject(this, "SyncHost");
        }

        public event EventHandler<ServiceStopEventArgs> StopRequired;

        /// <summary>
        /// Gets or sets whether the sync bandwidth settings limit all of the client's pipelines.
        /// </summary>
        public bool GlobalThrottle { get; set; }

        public SyncServiceMetrics SyncMetrics
        {
            get
            {
                // The same metrics object is refilled and returned on every call, so the data a
                // caller gets is replaced by the next read.
                lock (guard)
                {
                    metrics.FolderMetrics.Clear();
                    metrics.FolderMetrics.AddRange(folders.Select(f => f.GetMetrics()));
                    foreach (var folder in folders)
                    {
                        folder.Collector.FillFolderSyncMetrics(metrics);
                    }

                    metrics.NumberOfSyncingFolders = folders.Count;
                    // The number of syncing files is the sum of the files in progress across all
                    // folders.
                    metrics.NumberOfSyncingFiles = metrics.FolderMetrics.Sum(f => f.FilesInProgress.Count);
                    return metrics;
                }
            }
        }

        /// <param name="syncNow">Whether the first round runs at once rather than after an interval.</param>
        public void Start(bool syncNow, Action startProgress = null)
        {
            lock (guard)
            {
                // A second Start while the worker runs does nothing.
                if (worker != null)
                {
                    return;
                }

                var clientSettings = new VelvarelClientSettings
                {
                    CachePath = Path.CombineMultiple(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Velvarel", "Sync"),
                    BufferSizeMultiplier = settings.BufferSizeMultiplier,
                    ProcessorUsageLimit = settings.ProcessorUsageLimit
                };
                // Uses the given cloud control client if there is one; otherwise it connects with
                // the address and keys from settings.
                client = cloudControlClient != null
                    ? new VelvarelClient(cloudControlClient, clientSettings)
                    : new VelvarelClient(settings.GetServerAddress(), settings.NodeId, settings.SecretKey, clientSettings);

                foreach (SyncFolderMapping mapping in settings.Sync.FolderMappings.OfType<SyncFolderMapping>())
                {
                    if (startProgress != null)
                    {
                        startProgress();
                    }

                    // A mapping whose remote folder id is 0 is skipped.
                    if (mapping.RemoteFolderId == 0)
                    {
                        Log.WarnFormat("Not syncing '{0}': it has no cloud folder.", mapping.LocalPath);
                        continue;
                    }

                    folders.Add(new FolderSync(mapping, settings.NodeId, client));
                }

                // Reset so that a signal left by an earlier Stop does not end the new worker at
                // once.
                stopEvent.Reset();
                // The event is static, so the handler is removed again in Stop.
                VelvarelClient.PipelineHangDetected += OnPipelineHangDetected;
                worker = new Thread(() => Run(syncNow)) { Name = "SyncHost", IsBackground = true };
                worker.Start();
                Log.InfoFormat("Sync host started with {0} folders, syncing every {1}.", folders.Count, syncInterval);
            }
        }

        public void Stop(Action stopProgress, SyncTerminationReason reason)
        {
            Thread stopping;
            List<FolderSync> stopped;
            lock (guard)
            {
                stopping = worker;
                stopped = folders;
                // Clearing these under the lock makes a second Stop return early and lets Start
                // run again.
                worker = null;
                folders = new List<FolderSync>();
            }

            if (stopping == null)
            {
                return;
            }

            VelvarelClient.PipelineHangDetected -= OnPipelineHangDetected;
            // The event is signalled first, so Run leaves at its next check while the engines are
            // being cancelled.
            stopEvent.Set();
            foreach (var folder in stopped)
            {
                folder.Engine.Cancel(reason, stopProgress);
            }

            // CancelAll is static and ends the client transfers that a running sync may be waiting
            // on.
            Util.SafeExecute(VelvarelClient.CancelAll, true);
            // Checks every second whether the worker has ended and reports progress while it
            // waits.
            while (!stopping.Join(1000))
            {
                if (stopProgress != null)
                {
                    stopProgress();
                }
            }

            foreach (var folder in stopped)
            {
                // The folders are disposed only after the worker has ended, so no engine still
                // uses their providers.
                folder.Dispose();
            }

            client = null;
            Log.Info("Sync host stopped.");
        }

        public void Dispose()
        {
            Stop(null, SyncTerminationReason.ServiceStop);
            IpcHelper.UnregisterObject(this);
            stopEvent.Close();
        }

        public override object InitializeLifetimeService()
        {
            // no lease: the web UI holds on to the host for as long as the service runs
            return null;
        }

        private void Run(bool syncNow)
        {
            // WaitOne returns true when Stop signals during the first interval, and the worker
            // then exits without syncing.
            if (!syncNow && stopEvent.WaitOne(syncInterval))
            {
                return;
            }

            do
            {
                List<FolderSync> current;
                lock (guard)
                {
                    // A snapshot of the list; a concurrent Stop swaps in a new list and leaves
                    // this one intact.
                    current = folders;
                }

                if (GlobalThrottle)
                {
                    // The configured bandwidth is multiplied by 1000 before it is handed to the
                    // client's throttles.
                    VelvarelClient.SetUploadThrottle(settings.Sync.EffectiveUploadBandwidth * 1000L);
                    VelvarelClient.SetDownloadThrottle(settings.Sync.EffectiveDownloadBandwidth * 1000L);
                }

                foreach (var folder in current)
                {
                    // WaitOne(0) tests the stop signal without blocking, so a stop is noticed
                    // between folders.
                    if (stopEvent.WaitOne(0))
                    {
                        return;
                    }

                    // A rejected cloud operation ends the round and the worker thread, and raises
                    // StopRequired.
                    if (folder.Synchronize() == SyncTerminationReason.CloudOperationRejected)
                    {
                        RaiseStopRequired();
                        return;
                    }
                }

                if (optimisticRecovery && !stopEvent.WaitOne(0))
                {
                    // Runs one recovery batch over this round's mappings, but not after a stop.
                    new OptimisticRecoveryService(client.CloudControlClient, current.Select(f => f.Mapping).ToList()).RecoverNextBatch();
                }
            }
            while (!stopEvent.WaitOne(syncInterval));
        }

        private void OnPipelineHangDetected(object sender, EventArgs e)
        {
            Log.Error("The transfer pipelines hang; the sync service has to be restarted.");
            RaiseStopRequired();
        }

        private void RaiseStopRequired()
        {
            // Copied to a local first, so a handler removed in between cannot leave a null to
            // invoke.
            var handler = StopRequired;
            if (handler != null)
            {
                handler(this, new ServiceStopEventArgs(ServiceErrorExitCode));
            }
        }

        /// <summary>
        /// One folder mapping: its local and cloud providers, their engine and the engine's metrics.
        /// </summary>
        private sealed class FolderSync : IDisposable
        {
            private readonly LocalProvider local;
            private readonly CloudProvider cloud;
            private long committedSize;
            private int committedCount;

            /// <summary>
            /// Creates the local folder if it is missing, then wires both providers into an engine
            /// that renames target files on conflict.
            /// </summary>
            public FolderSync(SyncFolderMapping mapping, OverlayId nodeId, VelvarelClient client)
            {
                Mapping = mapping;
                Directory.CreateDirectory(mapping.LocalPath);
                local = new LocalProvider(mapping.LocalPath, Environment.MachineName, mapping.VssEnabled, new ExclusionSet(mapping.LocalPath), client: client);
                cloud = new CloudProvider(client, mapping.RemoteFolderId);
                Engine = new SyncEngine(local, cloud, ConflictResolutionPolicy.RenameTargetFiles);
                Collector = new SyncSessionMetricsCollector(nodeId, Environment.MachineName, mapping.RemoteFolderId, Engine, client, client.CloudControlClient as CloudControlClient);
            }

            public SyncFolderMapping Mapping { get; private set; }

            public SyncEngine Engine { get; private set; }

            public SyncSessionMetricsCollector Collector { get; private set; }

            public SyncTerminationReason Synchronize()
            {
                // This value is returned when Synchronize throws a non-fatal exception, which is
                // logged instead of stopping the round.
                var reason = SyncTerminationReason.UnhandledException;
                try
                {
                    reason = Engine.Synchronize(ToSyncDirection(Mapping.Direction));
                }
                catch (Exception e)
                {
                    if (e.IsFatal())
                    {
                        throw;
                    }

                    ExceptionLogger.ErrorWithException(Log, e, "Sync of '{0}' failed.", Mapping.LocalPath);
                }

                // Counts are refreshed only once the local provider is initialized; until then the
                // previous values stay.
                if (local.IsInitialized)
                {
                    using (var conn = local.GetConnectionClone())
                    {
                        var committed = LocalProvider.GetCommittedFolderItemsNoTombstones(conn, LocalProvider.GetFolder(conn).SyncSummary)
                            .Where(i => !i.IsSubFolder).ToList();
                        committedSize = committed.Sum(i => i.Size);
                        committedCount = committed.Count;
                    }
                }

                Log.InfoFormat("Sync of '{0}' ended: {1}", Mapping.LocalPath, reason);
                return reason;
            }

            public SyncFolderMetrics GetMetrics()
            {
                return new SyncFolderMetrics
                {
                    FolderId = Mapping.RemoteFolderId.ToString(CultureInfo.InvariantCulture),
                    RemoteFolderName = Mapping.RemoteFolderName,
                    LocalFolderName = Mapping.LocalPath,
                    SizeOfCommittedFiles = committedSize,
                    NumberOfCommittedFiles = committedCount
                };
            }

            public void Dispose()
            {
                Collector.Dispose();
                local.Dispose();
                cloud.Dispose();
            }

            private static SyncDirection ToSyncDirection(SyncFolderDirection direction)
            {
                switch (direction)
                {
                    case SyncFolderDirection.Upload:
                        return SyncDirection.Upload;
                    case SyncFolderDirection.Download:
                        return SyncDirection.Download;
                    // Any direction other than upload or download syncs both ways.
                    default:
                        return SyncDirection.Both;
                }
            }
        }
    }
}
