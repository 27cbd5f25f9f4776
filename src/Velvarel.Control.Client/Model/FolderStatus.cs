namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Represents the status associated to a Folder object. The item must still physically exist if the status is marked as deleted.
    /// </summary>
    public enum FolderStatus
    {
        /// <summary>
        /// Unused... all folders must have another status set!
        /// </summary>
        Invalid = 0,

        /// <summary>
        /// Represents a folder that still exists after mutation operations
        /// </summary>
        Normal,

        /// <summary>
        /// Represents a folder that still exists but as marked as deleted.
        /// </summary>
        Deleted,
        
        /// <summary>
        /// Represents a folder after all references to it are removed. Typically used as a history trail, but the item is no
        /// longer a valid state
        /// </summary>
        Purged
    }
}
