namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Tracks the transfer status of an active transfer
    /// </summary>
    public enum FileInProgressStatus
    {
        /// <summary>
        /// The active transfer's status is undefined
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// The active transfer is currently in progress
        /// </summary>
        Transferring,
        /// <summary>
        /// The active transfer failed
        /// </summary>
        Failed,
        /// <summary>
        /// Alias of Transferring with value 1; an upload in progress reports the same value as any
        /// transfer.
        /// </summary>
        Uploading = Transferring
    }
}
