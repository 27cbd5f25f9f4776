/*
 * Exposes the node section of node.config as typed properties and gives process-wide lazy access
 * to it. Settings loads the section through Configuration on first use, and both static caches are
 * filled under one lock. LoadConfiguration picks the directory that holds node.config, and
 * LoadSettings extracts the section and records the file's path. GetServerAddress uses that path
 * to read the serverAddress attribute straight from the file, caching the parsed absolute URI on
 * the instance.
 */
using System;
using System.Configuration;
using System.ComponentModel;
using System.IO;
using System.Xml;
using log4net;
using Velvarel.Core;
using Velvarel.Core.Configuration;
using FS = Velvarel.Core.FS;

namespace Velvarel.Node
{
    public class NodeSettings : ConfigurationSectionWithoutVersion
    {
        #region Fields

        /// <summary>
        /// A new section starts with the cloud control address, the current configuration version,
        /// minimum-value IDs, and empty sync and contribution subsections.
        /// </summary>
        public NodeSettings()
        {
            ServerAddress = new Uri(NodeConstants.CloudControlUrl);
            Version = NodeConstants.CurrentConfigurationVersion;
            NodeId = OverlayId.MinValue;
            SecretKey = OverlayId.MinValue;

            Sync = new SyncSettings();
            Contribution = new ContributionSettings();
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(NodeSettings));
        private static readonly object Guard = new object();

        public const string SectionName = "node";
        private const string ServerAddressAttributeName = "serverAddress";

        /// <summary>
        /// Static caches shared by all callers, filled lazily under Guard.
        /// </summary>
        private static System.Configuration.Configuration configuration;
        private static NodeSettings settings;
        /// <summary>
        /// Per-instance cache for GetServerAddress. It stays null until the file yields a valid
        /// absolute URI.
        /// </summary>
        private Uri serverAddress;

        #endregion

        #region Properties

        public static NodeSettings Settings
        {
            get
            {
                lock (Guard)
                {
                    // LoadSettings returns null when the file has no node section. That null is
                    // not kept, so the next call tries again against the already cached
                    // Configuration.
                    return settings ?? (settings = LoadSettings(Configuration));
                }
            }
        }

        internal static System.Configuration.Configuration Configuration
        {
            get
            {
                lock (Guard)
                {
                    // Settings calls this while already holding Guard. Monitor locks are
                    // reentrant, so taking the lock again here does not deadlock.
                    return configuration ?? (configuration = LoadConfiguration());
                }
            }
        }

        /// <summary>
        /// Not a configuration attribute. LoadSettings sets it to the source file's path, and
        /// GetServerAddress reads it.
        /// </summary>
        public string FilePath { get; set; }

        [ConfigurationProperty("version", IsRequired = true)]
        [TypeConverter(typeof(VersionConfigurationConverter))]
        public Version Version
        {
            // The as cast yields null if the stored value is not a Version.
            get { return this["version"] as Version; }
            set { this["version"] = value; }
        }

        [ConfigurationProperty(ServerAddressAttributeName)]
        public Uri ServerAddress
        {
            get { return this[ServerAddressAttributeName] as Uri; }
            set { this[ServerAddressAttributeName] = value; }
        }

        [ConfigurationProperty("nodeId", IsRequired = true)]
        [TypeConverter(typeof(OverlayIdConfigurationConverter))]
        public OverlayId NodeId
        {
            get { return (OverlayId)this["nodeId"]; }
            set { this["nodeId"] = value; }
        }

        /// <summary>
        /// This value passes through a protected converter, and LogHelper masks this attribute when
        /// it logs the raw XML.
        /// </summary>
        [ConfigurationProperty("secretKey", IsRequired = true)]
        [TypeConverter(typeof(OverlayIdProtectedConfigurationConverter))]
        public OverlayId SecretKey
        {
            get { return (OverlayId)this["secretKey"]; }
            set { this["secretKey"] = value; }
        }

        [ConfigurationProperty("uploadBandwidthCapacity", DefaultValue = 0)]
        public int UploadBandwidthCapacity
        {
            get { return (int)this["uploadBandwidthCapacity"]; }
            set { this["uploadBandwidthCapacity"] = value; }
        }

        [ConfigurationProperty("downloadBandwidthCapacity", DefaultValue = 0)]
        public int DownloadBandwidthCapacity
        {
            get { return (int)this["downloadBandwidthCapacity"]; }
            set { this["downloadBandwidthCapacity"] = value; }
        }

        /// <summary>
        /// The 4u literal keeps the default a uint, so it matches the unboxing cast in the getter.
        /// </summary>
        [ConfigurationProperty("processorUsageLimit", DefaultValue = 4u)]
        public uint ProcessorUsageLimit
        {
            get { return (uint)this["processorUsageLimit"]; }
            set { this["processorUsageLimit"] = value; }
        }

        [ConfigurationProperty("bufferSizeMultiplier", DefaultValue = 4u)]
        public uint BufferSizeMultiplier
        {
            get { return (uint)this["bufferSizeMultiplier"]; }
            set { this["bufferSizeMultiplier"] = value; }
        }

        [ConfigurationProperty("userNameCache")]
        public string UserNameCache
        {
            get { return (string)this["userNameCache"]; }
            set { this["userNameCache"] = value; }
        }

        [ConfigurationProperty("userIdCache")]
        public string UserIdCache
        {
            get { return (string)this["userIdCache"]; }
            set { this["userIdCache"] = value; }
        }

        [ConfigurationProperty("contribution")]
        public ContributionSettings Contribution
        {
            get { return this["contribution"] as ContributionSettings; }
            set { this["contribution"] = value; }
        }

        [ConfigurationProperty("sync")]
        public SyncSettings Sync
        {
            get { return this["sync"] as SyncSettings; }
            set { this["sync"] = value; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Prefers the attribute text in the file on disk over the loaded property. It falls back
        /// to ServerAddress when there is no path, no node element, no attribute, or an unparsable
        /// or relative value, or when a non-fatal read error occurs.
        /// </summary>
        public Uri GetServerAddress()
        {
            if (serverAddress != null)
            {
                return serverAddress;
            }

            if (String.IsNullOrEmpty(FilePath))
            {
                return ServerAddress;
            }

            try
            {
                using (var reader = new StreamReader(FilePath))
                using (XmlReader xmlReader = XmlReader.Create(reader))
                {
                    var found = false;
                    // Only the first element named node is examined, compared case-insensitively.
                    // Once it is found, the loop ends even if that element lacks the attribute.
                    while (xmlReader.Read() && !found)
                    {
                        var nodeType = xmlReader.NodeType;
                        if (nodeType == XmlNodeType.Element && xmlReader.Name.Equals(SectionName, StringComparison.OrdinalIgnoreCase))
                        {
                            found = true;
                            if (xmlReader.MoveToAttribute(ServerAddressAttributeName))
                            {
                                Uri uri;
                                // A relative value fails TryCreate with UriKind.Absolute, so the
                                // property value is returned and nothing is cached. The file is
                                // then read again on the next call.
                                if (Uri.TryCreate(xmlReader.Value, UriKind.Absolute, out uri))
                                {
                                    // Cache to avoid reading the file every time
                                    serverAddress = uri;
                                    Log.DebugFormat("Server address: {0}", uri);

                                    return uri;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Fatal exceptions propagate. Any other exception is logged, and the method
                // returns the property value.
                if (ExceptionUtil.IsFatal(exception))
                {
                    throw;
                }

                Log.ErrorFormat("Could not read server address. {0}", exception);
            }

            return ServerAddress;
        }

        #endregion

        #region Helper methods

        internal static System.Configuration.Configuration LoadConfiguration()
        {
            // On Windows, node.config is looked for beside the executing assembly. Elsewhere it is
            // looked for in the current working directory, so the process's start directory
            // decides which file is used.
            var localDirectory = MonoUtil.OS == OS.Windows
                                     ? FS.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)
                                     : Environment.CurrentDirectory;

            string configPath = FS.Path.Combine(localDirectory, NodeConstants.ConfigFileName);
            Log.DebugFormat("Loading configuration from '{0}'.", configPath);

            var configFileMap = new ExeConfigurationFileMap { ExeConfigFilename = configPath };
            // Opens the mapped file as an exe configuration. The node section itself is pulled out
            // later by LoadSettings.
            return ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);
        }

        internal static NodeSettings LoadSettings(System.Configuration.Configuration config)
        {
            // The as cast yields null if the section is missing or of another type. FilePath is
            // set only when a section is found.
            var result = config.GetSection(SectionName) as NodeSettings;
            if (result != null)
            {
                result.FilePath = config.FilePath;
            }

            return result;
        }

        #endregion
    }
}
