/*
 * Describes one synchronized folder as a configuration element whose values live in the base
 * ConfigurationElement store and are read and written through its indexer by attribute name. Each
 * getter casts the stored object back to its declared type, so a value loaded from the file must
 * convert to that type. RemoteFolderLegacyId converts through OverlayIdConfigurationConverter.
 * Optional attributes fall back to their declared defaults: download-and-upload direction, private
 * cache, order 0, quota 0 and VSS off.
 */
using Velvarel.Core;
using Velvarel.Core.Configuration;
using System;
using System.ComponentModel;
using System.Configuration;
using System.Security.Cryptography;

namespace Velvarel.Node
{
    /// <summary>
    /// Provides programmatic access to the synchronization folder configuration data stored in the application configuration file.
    /// </summary>
    public class SyncFolderMapping : ConfigurationElement
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SyncFolderMapping"/> class.
        /// </summary>
        public SyncFolderMapping()
        {
            // Neither identifier attribute declares a DefaultValue, so the constructor gives both
            // an explicit starting value: 0 for the numeric id and a new OverlayId for the other.
            RemoteFolderId = 0;
            RemoteFolderLegacyId = new OverlayId();
        }

        /// <summary>
        /// IsKey marks this attribute as the element's key attribute in the configuration schema.
        /// </summary>
        [ConfigurationProperty("localPath", IsRequired = false, IsKey = true)]
        public String LocalPath
        {
            get { return (String)this["localPath"]; }
            set { this["localPath"] = value; }
        }

        [ConfigurationProperty("credentials", IsRequired = false, DefaultValue = null)]
        public CredentialsSettings Credentials
        {
            // The getter uses "as", so it yields null rather than throwing if the stored object is
            // not a CredentialsSettings.
            get { return this["credentials"] as CredentialsSettings; }
            // Assigning null stores a new CredentialsSettings instead, so a value set through this
            // property is never null.
            set { this["credentials"] = value ?? new CredentialsSettings(); }
        }

        [ConfigurationProperty("remoteFolderName", IsRequired = false)]
        public String RemoteFolderName
        {
            get { return (String)this["remoteFolderName"]; }
            set { this["remoteFolderName"] = value; }
        }

        /// <summary>
        /// The attribute named "remoteFolderId" backs RemoteFolderLegacyId, not RemoteFolderId. The
        /// converter turns its text form into an OverlayId and back.
        /// </summary>
        [TypeConverter(typeof(OverlayIdConfigurationConverter))]
        [ConfigurationProperty("remoteFolderId", IsRequired = false)]
        public OverlayId RemoteFolderLegacyId
        {
            get { return (OverlayId)this["remoteFolderId"]; }
            set { this["remoteFolderId"] = value; }
        }

        [ConfigurationProperty("remoteFolderGlobalId", IsRequired = false)]
        public UInt64 RemoteFolderId
        {
            // Backed by the "remoteFolderGlobalId" attribute. The getter unboxes directly to
            // UInt64, so the stored value must already be that exact type.
            get { return (UInt64)this["remoteFolderGlobalId"]; }
            set { this["remoteFolderGlobalId"] = value; }
        }

        [ConfigurationProperty("direction", IsRequired = false, DefaultValue = SyncFolderDirection.DownloadAndUpload)]
        public SyncFolderDirection Direction
        {
            get { return (SyncFolderDirection)this["direction"]; }
            set { this["direction"] = value; }
        }

        [ConfigurationProperty("order", IsRequired = false, DefaultValue = 0)]
        public int Order
        {
            get { return (int)this["order"]; }
            set { this["order"] = value; }
        }

        [ConfigurationProperty("cache", IsRequired = false, DefaultValue = SyncFolderCache.Private)]
        public SyncFolderCache Cache
        {
            get { return (SyncFolderCache)this["cache"]; }
            set { this["cache"] = value; }
        }

        [ConfigurationProperty("cacheQuota", IsRequired = false, DefaultValue = (ulong)0)]
        public ulong CacheQuota
        {
            get { return (ulong)this["cacheQuota"]; }
            set { this["cacheQuota"] = value; }
        }

        [ConfigurationProperty("vssEnabled", IsRequired = false, DefaultValue = false)]
        public Boolean VssEnabled
        {
            get { return (Boolean)this["vssEnabled"]; }
            set { this["vssEnabled"] = value; }
        }
    }
}
