namespace Velvarel.Control.Client.Pipeline.Upload
{
    /// <summary>
    /// Represents the active state of a file upload.
    /// </summary>
    public enum FileUploadState
    {
        /// <summary>
        /// This file is queued and is waiting to start uploading.
        /// </summary>
        Waiting = 0,
        /// <summary>
        /// This file is currently uploading.
        /// </summary>
        Uploading,
        /// <summary>
        /// This file has finished uploading.
        /// </summary>
        Succeeded,
        /// <summary>
        /// This file failed to upload.
        /// </summary>
        Failed,
        /// <summary>
        /// This file has been canceled at the request of the user or by the system in response to an error condition.
        /// </summary>
        Cancelled
    }
}
