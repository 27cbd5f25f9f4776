/*
 * Exposes a node's storage-contribution settings and controls the separate contribution service
 * process. Enabled, the store path and the port live in the local ContributionSettings. Volume
 * free space, volume size and pledged quota live on the node's cloud StorageNode. Setters for
 * Enabled and those cloud values raise CloudSettingsChanged only on a real change; Node reads that
 * flag to decide whether to push an update and clears it afterwards. Metrics come over IPC
 * remoting from one ContributionHost proxy shared by all instances. Restart, stop and firewall
 * changes go through the Service base class under the name velvarelcontrib.
 */
namespace Velvarel.Node.Api
{
    using System;
    using System.Net;

    using Velvarel.Control.Client.Model;
    using Velvarel.Core;
    using Velvarel.Node.Storage;
    using Velvarel.Storage.Node.Contribution;

    using log4net;

    [Serializable]
    public class ContributionServiceMetrics
    {
        /// <summary>
        /// Status read through the ContributionHost proxy. The setters are internal to this
        /// assembly.
        /// </summary>
        public DateTime LastHeartbeatTime { get; internal set; }

        public DateTime ServiceStartTime { get; internal set; }

        public long AmountOfStorageCurrentlyContributed { get; internal set; }
    }

    public class ContributionService : Service
    {
        #region Class Variables

        private static readonly ILog Log = LogManager.GetLogger(typeof(ContributionService));

        /// <summary>
        /// Owning node. CloudStorageNode reads through it on every access, so the values follow
        /// whatever storage record the node currently holds.
        /// </summary>
        private Node node;

        private ContributionSettings contributionSettings;

        // The remoting proxy object for accessing statuses on the contribution console
        private static ContributionHost contribHost;

        #endregion

        #region Constructors

        /// <summary>
        /// Node.Initialize creates this service after LoadCloudNode has set the node's storage
        /// record, which UpdateVolumeInfo writes into here.
        /// </summary>
        public ContributionService(Node node, ContributionSettings contributionSettings)
        {
            this.node = node;
            this.contributionSettings = contributionSettings;

            // Update the free space and the size every time the object is created if there is a valid path.
            if (Enabled && !string.IsNullOrEmpty(FragmentStorePath))
            {
                UpdateVolumeInfo();
            }

            // The proxy field is static, so locking on the type stops two concurrent constructors
            // from both creating it. Once created, the proxy is reused by every later instance.
            lock (typeof(ContributionService))
            {
                if (contribHost == null)
                {
                    contribHost = (ContributionHost)Activator.GetObject(typeof(ContributionHost), "ipc://velvarel-contrib/ContributionHost");
                }
            }
        }

        /// <summary>
        /// The IPC client channel is registered before the port-mapper proxy is created. Non-fatal
        /// failures are logged at info level and give null, so callers must handle a missing
        /// mapper.
        /// </summary>
        public static IPortMapper LoadPortMapper()
        {
            try
            {
                IpcHelper.RegisterClientChannel();

                return (IPortMapper)Activator.GetObject(typeof(IPortMapper), "ipc://velvarel-contrib/PortMapper");
            }
            catch (Exception ex)
            {
                if (ExceptionUtil.IsFatal(ex))
                {
                    throw;
                }

                Log.InfoFormat("Not able to initialize the contribution service port mapper. {0}", ex);
            }

            return null;
        }

        #endregion

        #region Properties

        public bool Enabled
        {
            get
            {
                return contributionSettings.Enabled;
            }

            set
            {
                // A change is flagged only on a real transition, so assigning the same value again
                // does not schedule a cloud update.
                if (contributionSettings.Enabled != value)
                {
                    contributionSettings.Enabled = value;
                    CloudSettingsChanged = true;
                }
            }
        }

        public string FragmentStorePath
        {
            get { return contributionSettings.FragmentStorePath; }
            set { contributionSettings.FragmentStorePath = value; }
        }

        /// <summary>
        /// Stored on the cloud storage record rather than in local settings, so a different value
        /// marks the settings for the next Node.ApplySettings update.
        /// </summary>
        public long VolumeFreeSpace
        {
            get
            {
                return this.CloudStorageNode.VolumeFreeSpace;
            }

            set
            {
                if (this.CloudStorageNode.VolumeFreeSpace != value)
                {
                    this.CloudStorageNode.VolumeFreeSpace = value;
                    CloudSettingsChanged = true;
                }
            }
        }

        public long VolumeSize
        {
            get
            {
                return this.CloudStorageNode.VolumeSize;
            }

            set
            {
                if (this.CloudStorageNode.VolumeSize != value)
                {
                    this.CloudStorageNode.VolumeSize = value;
                    CloudSettingsChanged = true;
                }
            }
        }

        /// <summary>
        /// Maps to the storage record's PledgedSpace, with the same change tracking as the volume
        /// values.
        /// </summary>
        public long ContributionQuota
        {
            get
            {
                return this.CloudStorageNode.PledgedSpace;
            }

            set
            {
                if (this.CloudStorageNode.PledgedSpace != value)
                {
                    this.CloudStorageNode.PledgedSpace = value;
                    CloudSettingsChanged = true;
                }
            }
        }
        
        public int Port
        {
            get { return contributionSettings.Port; }
            set { contributionSettings.Port = value; }
        }

        /// <summary>
        /// Indicates whether or not any contribution settings have changed.
        /// </summary>
        internal bool CloudSettingsChanged { get; set; }

        private StorageNode CloudStorageNode
        {
            get
            {
                return node.CloudStorageNode;
            }
        }

        #endregion

        #region Public methods

        public bool TestPortAccessibility()
        {
            return false;
        }

        /// <summary>
        /// Every exception from the proxy is swallowed, so a host that cannot be reached gives null
        /// rather than an error.
        /// </summary>
        public ContributionServiceMetrics GetContributionMetrics()
        {
            ContributionServiceMetrics instance = null;

            // This may fail if the contribution service is not running.
            try
            {
                instance = contribHost.ContributionServiceMetrics;
            }
            catch
            {
            }

            return instance;
        } 

        public bool ApplySettings()
        {
            return true;
        }

        /// <summary>
        /// The base class picks the Windows service controller or the Unix control script,
        /// depending on whether the process runs on Mono.
        /// </summary>
        public bool Restart()
        {
            return RestartService("velvarelcontrib");
        }

        public bool Stop()
        {
            return StopService("velvarelcontrib");
        }

        public bool AdjustFirewall(FirewallAction action, TransportType proto, ushort port)
        {
            return AdjustFirewall("velvarelcontrib", action, proto, port);
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Builds a file store over the shard map from the contribution settings. It then copies
        /// that store's free and total space into the cloud storage record through the
        /// change-tracking setters, so a new reading marks the settings as changed.
        /// </summary>
        private void UpdateVolumeInfo()
        {
            long freeSpace, totalSpace, storageSpace;

            ShardedFileStore.RootShardInfo[] rootShardInfoArray = ShardedFileStore.LoadShardMap(contributionSettings);

            // use 'true' for locked since shard map has already been updated based on configuration.
            var fileStore = new FragmentFileStore(rootShardInfoArray, true);

            fileStore.GetTotalStorageSpace(out freeSpace, out totalSpace, out storageSpace);

            VolumeFreeSpace = freeSpace;
            VolumeSize = totalSpace;
        }

        #endregion
    }
}
