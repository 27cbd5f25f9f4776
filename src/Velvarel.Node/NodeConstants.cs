using System;

namespace Velvarel.Node
{
    /// <summary>
    /// Names, ports and file names shared across the node's services and tools.
    /// </summary>
    public static class NodeConstants
    {
        /// <summary>
        /// Service names
        /// </summary>
        public const string SyncServiceName = "velvarelsync";
        public const string ContributionServiceName = "velvarelcontrib";
        public const string WebUIServiceName = "velvarelweb";
        public const string UpdaterServiceName = "velvarelupdater";

        /// <summary>
        /// Application names
        /// </summary>
        public const string ConfigToolName = "velvarelconfig";
        public const string LogUploaderName = "loguploader";
        public const string DataSeedToolName = "velvarelseed";
        /// <summary>
        /// The leading dot keeps this directory hidden on Unix-like systems.
        /// </summary>
        public const string SyncCacheName = ".velvarel";

        /// <summary>
        /// Cloud control
        /// </summary>
        public const string CloudControlUrl = "https://control.backupcloud.example";
        /// <summary>
        /// Used when no other web UI port is configured.
        /// </summary>
        public const int DefaultWebUIPort = 59234;

        /// <summary>
        /// The sync and contrib IPC names must stay distinct, so each service can be addressed on
        /// its own.
        /// </summary>
        public const string SyncIpcPortName = "velvarel-sync";
        public const string ContribIpcPort = "velvarel-contrib";

        /// <summary>
        /// Files
        /// </summary>
        public const string ConfigFileName = "node.config";
        public const string OldConfigFileName = "nodeservice.exe.config";
        public const string LogDirectoryName = "logs";

        /// <summary>
        /// How many consecutive cloud control transport errors that will be tolerated before signaling a connectivity down event
        /// to the web service.
        /// </summary>
        public const int CloudControlErrorCountThreshold = 2;

        /// <summary>
        /// Stamped into every newly constructed NodeSettings. Raise it when the section's layout
        /// changes.
        /// </summary>
        private static readonly Version CurrentConfigVersion = new Version(1, 2);
        public static Version CurrentConfigurationVersion
        {
            get { return CurrentConfigVersion; }
        }
    }
}
