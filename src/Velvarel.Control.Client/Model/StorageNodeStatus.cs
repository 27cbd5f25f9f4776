namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Represents who last changed the status of a storage node.
    /// </summary>
    public enum StorageNodeLastStatusChangedBy : byte
    {
        /// <summary>
        /// None is last here (5), not zero, so a default value reads as Admin. The same holds in
        /// StorageNodeStatus below: a default value reads as Normal, and None there is 4.
        /// </summary>
        Admin = 0,
        ServiceProvider,
        SuspendTrainingNodes,
        BCheckTest,
        SuspendUnavailableNodes,
        None
    }

    /// <summary>
    /// Represents the status of a storage node.
    /// </summary>
    public enum StorageNodeStatus : byte
    {
        /// <summary>
        /// The normal transacting status.
        /// </summary>
        Normal = 0,
        /// <summary>
        /// The training status.
        /// </summary>
        Training,
        /// <summary>
        /// The suspended status.
        /// </summary>
        Suspended,
        /// <summary>
        /// The deactivated status.
        /// </summary>
        Deactivated,
        /// <summary>
        /// The default
        /// </summary>
        None
    }
    /// <summary>
    /// Represents the type of storage node.
    /// </summary>
    public enum StorageNodeType : byte
    {
        /// <summary>
        /// The untrusted type.
        /// </summary>
        Untrusted = 0,
        /// <summary>
        /// The trusted type.
        /// </summary>
        Trusted
    }
}
