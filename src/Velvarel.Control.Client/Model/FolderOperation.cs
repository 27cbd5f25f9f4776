namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Determines what operations are permitted on a Folder object, both on a sync operation and API for the CloudControl
    /// </summary>
    public enum FolderOperation : byte
    {
        /// <summary>
        /// No sharing and can't be part of the sync operation either
        /// </summary>
        None,
        /// <summary>
        /// Read only - shared and not participating in sync
        /// </summary>
        Read,
        /// <summary>
        /// Read and write permissions - shared or available for sync operations
        /// </summary>
        ReadWrite,
        /// <summary>
        /// ReadOnly equals Read (1), Write equals ReadWrite (2). None is 0, so an unset field means
        /// no operations.
        /// </summary>
        ReadOnly = Read,
        Write = ReadWrite
    }
}
