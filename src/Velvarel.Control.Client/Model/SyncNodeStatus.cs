namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Represents the status of a sync node
    /// </summary>
    public enum SyncNodeLastStatusChangedBy : byte
    {
        /// <summary>
        /// Sync node is deactivated by Service Provider
        /// </summary>
        ServiceProvider = 0,
        /// <summary>
        /// Sync node is deactivated by Velvarel Administrator
        /// </summary>
        Admin = 1
    }
    
    /// <summary>
    /// Represents the license type of a sync node
    /// </summary>
    public enum SyncNodeLicenseType : byte
    {
        /// <summary>
        /// Sync node is standard license type; it gets the default setting of profile data and exchange backup
        /// </summary>
        Standard = 0,
        /// <summary>
        /// Sync node is professional license type; it gets the default setting of file data and exchange backups
        /// </summary>
        Professional = 1,
        /// <summary>
        /// Desktop is an alias with the same value, 0, as Standard, so the two cannot be told apart
        /// at run time. ToString may print either name, and a switch cannot list both as separate
        /// cases.
        /// </summary>
        Desktop = Standard
    }

    /// <summary>
    /// Represents the status of a sync node
    /// </summary>
    public enum SyncNodeStatus : byte
    {
        /// <summary>
        /// The normal transacting status.
        /// </summary>
        Normal = 0,

        /// <summary>
        /// The deactivated status.
        /// </summary>
        Deactivated,

        /// <summary>
        /// Online shares the value 0 with Normal, so it is the same status under another name.
        /// Adding it as a second case alongside Normal will not compile.
        /// </summary>
        Online = Normal
    }

    /// <summary>
    /// Represents the third party bundle for a sync node.
    /// </summary>
    public enum SyncNodeThirdPartyBundle : byte
    {
        /// <summary>
        /// Represent no third party bundle.
        /// </summary>
        None = 0,

        /// <summary>
        /// StorageCraft third party bundle.
        /// </summary>
        StorageCraft = 1
    }
}
