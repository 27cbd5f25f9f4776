namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Represents the synchronization status of the sync item.
    /// </summary>
    public enum SyncStatus
    {
        /// <summary>
        /// Represents the upload/download status is none.
        /// </summary>
        None = 0,
        /// <summary>
        /// Represents the status is ready to upload.
        /// </summary>
        Ready,
        /// <summary>
        /// Represents the status is uploading.
        /// </summary>
        Uploading,
        /// <summary>
        /// Represents the status is downloading.
        /// </summary>
        Downloading,
        /// <summary>
        /// Represents the status is canceled.
        /// </summary>
        Cancelled
    }
}
