namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Specifies where a folder is being requested from/stored.
    /// </summary>
    public enum FolderDataSource
    {
        /// <summary>
        /// Unset
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Queries the folder mapping table for the 'global folder'.  Typically used for API requests.
        /// </summary>
        Global = 0x01,

        /// <summary>
        /// The shard that the folder resides on
        /// </summary>
        FolderShard = 0x02,

        /// <summary>
        /// Forces use of the authoritative database
        /// </summary>
        Autoritative = 0x03
    }
}
