/*
 * Runs the contribution side of a node. Start builds a control client, an optional network-share
 * connection, a sharded fragment file store, a storage agent, a REST host serving Fragment and
 * Stats services, and a registrar that is given the host's port-based id. Stop tears these down in
 * sequence, and Dispose releases the throttles, registrar and agent. The constructor publishes the
 * instance through the static Current, which the static throttle accessors read, so callers reach
 * the buckets without a host reference. AdjustSettings creates, retunes or drops those token
 * buckets from control tasks, and each registrar heartbeat refreshes ContributionServiceMetrics
 * from the fragment service's storage counters.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Permissions;
using System.Threading;
using System.Globalization;
using Velvarel.Control;
using Velvarel.Control.Client;
using static Velvarel.Control.Client.Model.NodeTask;
using Velvarel.Core;
using Velvarel.Core.Configuration;
using Velvarel.Core.FS;
using Velvarel.Core.Http;
using Velvarel.Core.Log;
using Velvarel.Core.Networking;
using Velvarel.Core.Rest;
using Velvarel.Node.Api;
using Velvarel.Node.Storage;
using Velvarel.Core.Threading;
using Path = Velvarel.Core.FS.Path;
using Velvarel.Node.Contribution;
using Velvarel.Storage.Node.Contribution;
using log4net;

namespace Velvarel.Node.Storage
{
    /// <summary>
    /// Derives from MarshalByRefObject, and InitializeLifetimeService returns null so its remoting
    /// lease never expires. Dispose unregisters it through IpcHelper.
    /// </summary>
    internal sealed class ContributionHost : MarshalByRefObject, IDisposable
    {
        #region Fields

        /// <summary>
        /// Passed to RestfulServiceHost in Start as its concurrent request limit; the next constant
        /// is its request queue limit.
        /// </summary>
        public const int DefaultConcurrentRequestLimit = 100;

        public const int DefaultRequestQueueLimit = 100;

        private static readonly ILog Log = LogManager.GetLogger(typeof(ContributionHost));

        private readonly IExtendedPortMapper portMapper;
        private readonly NodeSettings settings;

        /// <summary>
        /// Set in Start to the service host's actual local port as invariant-culture text, then
        /// copied to the registrar and the fragment service.
        /// </summary>
        private string hostId = string.Empty;

        private VelvarelClient controlClient;
        private RestfulServiceHost serviceHost;
        private FragmentService fragmentService;
        private ContributionAgent storageAgent;
        private Registrar registrar;
        private NetworkResourceConnection fragmentStoreConnection;
        private FragmentFileStore fileStore;
        private StatisticsService statsService;
        /// <summary>
        /// The three token buckets below are created, retuned or disposed by AdjustSettings. A null
        /// field means no throttling of that kind.
        /// </summary>
        private FairTokenBucket uploadThrottle;
        private FairTokenBucket downloadThrottle;
        private GreedyTokenBucket diskThrottle;
        #endregion

        #region Constructors

        /// <summary>
        /// Records a start time, which each heartbeat later replaces with the registrar's. Also
        /// makes this instance Current, so the static throttle accessors follow the most recently
        /// constructed host.
        /// </summary>
        internal ContributionHost(NodeSettings nodeSettings, IExtendedPortMapper portMapper)
        {
            settings = nodeSettings;
            ContributionServiceMetrics = new ContributionServiceMetrics()
            {
                ServiceStartTime = DateTime.UtcNow
            };
            this.portMapper = portMapper;
            Current = this;
        }

        #endregion

        #region Properties

        /// <summary>
        /// When set, Stop skips logging the statistics page. The value can only be set from outside
        /// and is read privately.
        /// </summary>
        public static bool SuppressLoggingStatsOnStop
        {
            private get;
            set;
        }

        public ContributionServiceMetrics ContributionServiceMetrics { get; private set; }

        internal static ContributionHost Current { get; private set; }

        /// <summary>
        /// Gets the upload throttle.
        /// </summary>
        internal static FairTokenBucket UploadThrottle { get { return Current == null ? null : Current.uploadThrottle; } }

        /// <summary>
        /// Gets the download throttle.
        /// </summary>
        internal static FairTokenBucket DownloadThrottle { get { return Current == null ? null : Current.downloadThrottle; } }

        /// <summary>
        /// Gets the disk throttle.
        /// </summary>
        internal static GreedyTokenBucket DiskThrottle { get { return Current == null ? null : Current.diskThrottle; } }

        internal NodeSettings NodeSettings
        {
            get { return settings; }
        }

        internal VelvarelClient Client
        {
            get { return controlClient; }
        }

        internal Registrar Registrar
        {
            get { return registrar; }
        }

        internal FragmentService FragmentService
        {
            get { return fragmentService; }
        }

        internal FragmentFileStore FileStore { get { return fileStore; } }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Unregisters from IPC and closes the share connection. The finally block then disposes
        /// the throttles, registrar and storage agent even if those steps throw. Each field is
        /// nulled before its Dispose call, so a repeated Dispose, or one after Stop has cleared the
        /// registrar and agent, skips it.
        /// </summary>
        public void Dispose()
        {
            try
            {
                IpcHelper.UnregisterObject(this);

                CloseConnectionToFragmentStore();
            }
            finally
            {
                IDisposable disposable = diskThrottle;

                if (disposable != null)
                {
                    diskThrottle = null;
                    disposable.Dispose();
                }

                disposable = downloadThrottle;

                if (disposable != null)
                {
                    downloadThrottle = null;
                    disposable.Dispose();
                }

                disposable = uploadThrottle;

                if (disposable != null)
                {
                    uploadThrottle = null;
                    disposable.Dispose();
                }

                disposable = registrar;

                if (disposable != null)
                {
                    registrar = null;
                    disposable.Dispose();
                }

                disposable = storageAgent;

                if (disposable != null)
                {
                    storageAgent = null;
                    disposable.Dispose();
                }
            }
        }

        #endregion

        #region Private Members
        /// <summary>
        /// Builds the components in dependency order: control client, optional share connection,
        /// file store from the shard map, agent, service host and its services, then the registrar.
        /// The registrar and StatisticsService take earlier components as constructor arguments, so
        /// they come later. Any exception is logged and rethrown, and parts already created stay in
        /// their fields for Stop and Dispose.
        /// </summary>
        public void Start(Action startProgress = null)
        {
            try
            {
                Log.InfoFormat("Thread pool settings {0}", ThreadPoolUtil.GetThreadPoolConfigurationString());
                LogHelper.LogNodeSettings(settings, Log);

                // Clears leftover temp files before any component that could create new ones is
                // built.
                EraseLeakedTestFiles();

                Log.Info("Loading the ServerAddress");
                Uri serverAddress = settings.GetServerAddress();

                // Bandwidth capacities are multiplied by 1000 as long values; for example, a
                // capacity of 2500 becomes a max rate of 2,500,000.
                VelvarelClientSettings clientSettings = new VelvarelClientSettings()
                {
                    CachePath = Path.CombineMultiple(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Velvarel", "Contribution"),
                    MaxUploadRate = settings.UploadBandwidthCapacity * 1000L,
                    MaxDownloadRate = settings.DownloadBandwidthCapacity * 1000L,
                    BufferSizeMultiplier = settings.BufferSizeMultiplier,
                    ProcessorUsageLimit = settings.ProcessorUsageLimit
                };

                controlClient = new VelvarelClient(serverAddress, settings.NodeId, settings.SecretKey, clientSettings);

                // A failed connection is not fatal: startup continues under the process's own
                // credentials.
                if (!AddConnectionToFragmentStore(startProgress))
                {
                    Log.Warn("Failed to add connection to fragment store, continuing with current credentials of process...");
                }

                ShardedFileStore.RootShardInfo[] shardMap = ShardedFileStore.LoadShardMap(this.settings.Contribution);

                Log.Debug("creating file store...");
                // fileStore is assigned inside this callback, and the following lines use it.
                ServiceUtil.PerformServiceAction(state => fileStore = new FragmentFileStore(shardMap), null, startProgress);

                Log.Debug("creating storage agent...");
                // ConcurrentMoves is cast to uint here, and the test confirm action is passed
                // through as its raw configuration string.
                storageAgent = new ContributionAgent(controlClient.CloudControlClient, fileStore, (uint)settings.Contribution.ConcurrentMoves, settings.Contribution.TestFragmentConfirmAction);

                int port = settings.Contribution.Port;
                IPAddress localAddress;
                if (IPAddress.TryParse(settings.Contribution.LocalAddress, out localAddress))
                {
                    controlClient.CloudControlClient.LocalEndPoint = new IPEndPoint(localAddress, 0);
                }

                Log.Debug("creating service host...");
                // The configured port (default 0) is passed as is. The port actually bound is read
                // back from LocalPort after Start.
                serviceHost = new RestfulServiceHost(port, false, DefaultConcurrentRequestLimit, DefaultRequestQueueLimit);

                Log.Debug("registering services with host...");
                fragmentService = new FragmentService(fileStore, true);
                serviceHost.Register("Fragment", fragmentService);

                Log.Debug("creating registrar...");
                registrar = new Registrar(controlClient.CloudControlClient, serviceHost, settings, fileStore, fragmentService, this.portMapper);
                // The handler keeps ContributionServiceMetrics current on every heartbeat.
                registrar.HeartbeatSent += Registrar_HeartbeatSent;

                statsService = new StatisticsService(settings, fragmentService, serviceHost, storageAgent, registrar);
                serviceHost.Register("Stats", statsService);

                Log.Debug("starting service host...");
                serviceHost.Start();

                // LocalPort doubles as the host id, formatted with the invariant culture, so 8080
                // always becomes "8080". This needs serviceHost.Start to have run first.
                hostId = serviceHost.LocalPort.ToString(CultureInfo.InvariantCulture);

                registrar.HostId = hostId;
                fragmentService.HostId = hostId;

                // The registrar gets the numeric port as well as the string id.
                registrar.LocalPort = serviceHost.LocalPort;

                if (settings.Contribution.EnableBackgroundTasks)
                {
                    Log.Debug("starting storage agent...");
                    storageAgent.Start();
                }
                else
                {
                    Log.Info("not starting storage agent due to value of EnableBackgroundTasks in settings.");
                }

                Log.Debug("starting registrar...");
                registrar.Start();
            }
            catch (Exception e)
            {
                Log.ErrorWithException(e, "ContributionHost.Start caught exception.");
                throw;
            }
        }

        /// <summary>
        /// Stops the registrar, the storage agent, the control client's requests and then the
        /// service host. Each stop runs through Util.SafeExecute, and its field is nulled so a
        /// second call skips it. stopProgress is invoked before each of the first three stops and
        /// is forwarded to the registrar, the service host and the share disconnection. Unless
        /// SuppressLoggingStatsOnStop is set, statsService is read first, so Stop expects Start to
        /// have created it. The share connection is closed in finally, so it is released even if an
        /// earlier step throws.
        /// </summary>
        public void Stop(bool graceful = true, Action stopProgress = null)
        {
            try
            {
                if (SuppressLoggingStatsOnStop)
                {
                    Log.Info("Attempting to stop the service.");
                }
                else
                {
                    Log.Info("Attempting to stop the service. Will log the stats page first.");
                    Log.Info(statsService.GetStatistics());
                }

                if (registrar != null)
                {
                    if (stopProgress != null)
                        stopProgress();
                    Log.Info("stopping registrar...");
                    Util.SafeExecute(() => registrar.Stop(graceful, stopProgress), true);
                    registrar = null;
                }

                if (storageAgent != null)
                {
                    if (stopProgress != null)
                        stopProgress();
                    Log.Info("stopping storage agent...");
                    Util.SafeExecute(() => storageAgent.Stop(), true);
                    storageAgent = null;
                }

                if (controlClient != null)
                {
                if (stopProgress != null)
                    stopProgress();
                Log.Info("cancelling control client requests...");
                // CancelAll is called statically on VelvarelClient rather than on controlClient.
                Util.SafeExecute(VelvarelClient.CancelAll, true);
                controlClient = null;
            }

            if (serviceHost != null)
            {
                Log.Info("stopping service host...");
                Util.SafeExecute(() => serviceHost.Stop(stopProgress), true);
                    serviceHost = null;
                    fragmentService = null;
                }
            }
            finally
            {
                CloseConnectionToFragmentStore(stopProgress);
            }
        }

        #endregion

        #region MarshalByRefObject Members

        public override object InitializeLifetimeService()
        {
            // Returning null causes there to be NO lease, and thus no timeout
            return null;
        }

        #endregion

        /// <summary>
        /// Applies throttling from a control task. A positive upload or download rate is divided by
        /// 8 to get bytes per second (for example, 8,000,000 gives 1,000,000). This either creates
        /// a fair bucket with 1500 buckets or retunes the existing one, so the client keeps the
        /// same instance. A zero or negative rate, or IgnoreThrottle, disposes the bucket and
        /// detaches it from the control client. A new bucket is attached to the client only when
        /// the client exists.
        /// </summary>
        internal void AdjustSettings(AdjustSettingsTask task)
        {
            // Setup network upload pipe parameters (if any)
            if (!settings.Contribution.IgnoreThrottle && task.UploadRate > 0)
            {
                // The integer cast truncates, so a rate below 8 yields 0 bytes per second.
                int bytesPerSecond = (int)(task.UploadRate / 8);
                if (uploadThrottle == null)
                {
                    uploadThrottle = new FairTokenBucket(bytesPerSecond, 0, numberOfBuckets: 1500);

                    if (controlClient != null)
                        controlClient.UploadThrottle = uploadThrottle;
                }
                else
                {
                    uploadThrottle.UpdateRate(bytesPerSecond);
                }
            }
            else
            {
                Util.DisposeAndRelease(ref uploadThrottle);

                if (controlClient != null)
                    controlClient.UploadThrottle = null;
            }

            // Setup network download pipe parameters (if any)
            if (!settings.Contribution.IgnoreThrottle && task.DownloadRate > 0)
            {
                int bytesPerSecond = (int)(task.DownloadRate / 8);
                if (downloadThrottle == null)
                {
                    downloadThrottle = new FairTokenBucket(bytesPerSecond, 0, numberOfBuckets: 1500);

                    if (controlClient != null)
                        controlClient.DownloadThrottle = downloadThrottle;
                }
                else
                {
                    downloadThrottle.UpdateRate(bytesPerSecond);
                }
            }
            else
            {
                Util.DisposeAndRelease(ref downloadThrottle);

                if (controlClient != null)
                    controlClient.DownloadThrottle = null;
            }

            // Setup disk parameters (if any)
            if (task.DiskSeeksPerSecond > 0 || task.DiskSeeksPerSecond == -1)
            {
                // Convert values to disk seeks per second
                int diskSeeksPerSecond = (int)task.DiskSeeksPerSecond;

                // Convert -1 to the default per-spec
                if (diskSeeksPerSecond == -1)
                    diskSeeksPerSecond = 50;

                // Disk seeks use a greedy bucket created with a second argument of 1. A task value
                // of -1 was mapped to 50 above, while 0 or other negative values lead to disposal
                // instead.
                if (diskThrottle == null)
                {
                    diskThrottle = new GreedyTokenBucket(diskSeeksPerSecond, 1);
                }
                else
                {
                    diskThrottle.UpdateRate(diskSeeksPerSecond);
                }
            }
            else
            {
                Util.DisposeAndRelease(ref diskThrottle);
            }
        }

        /// <summary>
        /// Polls every 10 ms until the fragment service reports no Put transfers in progress. The
        /// agent then imports new fragments and confirms all of them. Returns true on every path,
        /// including when the service or agent has not been created.
        /// </summary>
        internal bool ConfirmAllFragments()
        {
            if (fragmentService == null || storageAgent == null)
                return true;

            // all transfers started from the local node should've been completed
            Thread.Sleep(10);
            while (fragmentService.CurrentStatistics.Put.Total.InProgress > 0)
            {
                Thread.Sleep(10);
            }

            storageAgent.ImportNewFragments();
            storageAgent.ConfirmAllFragments();

            return true;
        }

        /// <summary>
        /// normally there should never be test files left behind, but it is happening and needs fixed
        /// for now this is a sledge-hammer that erases any test files in the temp folder
        /// </summary>
        private void EraseLeakedTestFiles()
        {
            string tempFolder = Path.GetTempPath();

            Log.InfoFormat("searching for leaked test files in directory '{0}'...", tempFolder);
            // Only the top level of the temp directory is searched, for names matching
            // receivedBlobBcheck_*.
            string[] leakedTestFiles = Velvarel.Core.FS.Directory.GetFiles(tempFolder, "receivedBlobBcheck_*", SearchOption.TopDirectoryOnly);
            Log.InfoFormat("found {0} leaked test files.", leakedTestFiles.Length);

            foreach (string leakedTestFile in leakedTestFiles)
            {
                Log.InfoFormat("erasing leaked test file {0}...", leakedTestFile);
                FileSystemUtil.SafeDeleteFile(leakedTestFile);
            }
        }

        /// <summary>
        /// Connects to FragmentStorePath with the configured user name and password only when
        /// credentials exist and are valid. Otherwise nothing is attempted and true is returned, so
        /// false comes only from a failed Connect. The connection is kept in a field so Stop and
        /// Dispose can close it.
        /// </summary>
        private bool AddConnectionToFragmentStore(Action progressAction)
        {
            CredentialsSettings creds = this.NodeSettings.Contribution.Credentials;
            if (creds != null && creds.IsValid)
            {
                bool result = false;
                ServiceUtil.PerformServiceAction(state =>
                {
                    this.fragmentStoreConnection = new NetworkResourceConnection();
                    result = this.fragmentStoreConnection.Connect(this.NodeSettings.Contribution.FragmentStorePath, creds.UserName, creds.Password);
                }, null, progressAction);
                return result;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Does nothing without a connection. Otherwise the field is cleared in finally, so it is
        /// null afterwards even if Dispose throws.
        /// </summary>
        private void CloseConnectionToFragmentStore(Action progressAction = null)
        {
            if (this.fragmentStoreConnection != null)
            {
                ServiceUtil.PerformServiceAction(state =>
                {
                    try
                    {
                        this.fragmentStoreConnection.Dispose();
                    }
                    finally
                    {
                        this.fragmentStoreConnection = null;
                    }
                }, null, progressAction);
            }
        }

        /// <summary>
        /// Used bytes are total minus available, clamped at zero. For example, 100 total and 30
        /// available give 70, while 30 total and 100 available give 0. The start time is taken from
        /// the registrar, and the heartbeat time is the current UTC time.
        /// </summary>
        private void Registrar_HeartbeatSent(object sender, HeartbeatSentEventArgs e)
        {
            long bytesUsedForFragments = this.fragmentService.StorageBytesTotal - this.fragmentService.StorageBytesAvailable;
            this.ContributionServiceMetrics.ServiceStartTime = this.registrar.ServiceStartTime;
            this.ContributionServiceMetrics.LastHeartbeatTime = DateTime.UtcNow;
            this.ContributionServiceMetrics.AmountOfStorageCurrentlyContributed = (bytesUsedForFragments < 0L ? 0L : bytesUsedForFragments);
        }
    }
}
