namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// The detail in regards to the current operation. Only relevant for an item waiting (DownloadWaiting, UploadWaiting) or
    /// transferring in the failed state. The value will not be meaningful in any other context. Reasons are provided in the
    /// following table in Operation row.
    /// </summary>
    public enum FolderItemTransferStatusReason : byte
    {
        /// <summary>
        /// Nothing interesting to report, upload succeeded.
        /// </summary>
        NoReason = 0x00,

        /// <summary>
        /// The file needs to be modified from local changes on the client; pipeline restart is necessary
        /// </summary>
        Modified = 0x01,

        /// <summary>
        /// The file isn't found at the location specified (most likely the file was moved and a new metadata request is necessary)
        /// </summary>
        NotFound = 0x02,

        /// <summary>
        /// The upload failed for an undetermined reason.
        /// The server cannot fix things to resume. Please submit a new metadata request to begin new upload (if the file still exists..).
        /// </summary>
        LockFailed = 0x03,

        /// <summary>
        /// Generic server error, the file needs to be resubmitted to the server.
        /// </summary>
        TransferError = 0x04
    }
}
