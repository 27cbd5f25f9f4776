namespace Velvarel.Control.Client.Pipeline.Download
{
    /// <summary>
    /// Represents the result of a fragment transfer
    /// </summary>
    public enum DownloadFragmentResult
    {
        /// <summary>
        /// Indicates the request has not been started
        /// </summary>
        NotStarted = 0,
        /// <summary>
        /// Indicates the request produced a new file version on the server
        /// </summary>
        SuccessfulDownload,
        /// <summary>
        /// Indicates the request re-used a fragment previously uploaded
        /// </summary>
        SuccessfulInCache,
        /// <summary>
        /// Node had no endpoint to connect to - it's not much fun to try and debug things when it's like this
        /// </summary>
        NoHost,
        /// <summary>
        /// Server was totally unavailble
        /// </summary>
        FailedConnection,
        /// <summary>
        /// Indicates that the backup transaction for this fragment failed as server doesn't have that fragment
        /// </summary>
        ConnectedButNotFound,
        /// <summary>
        /// Fragment transfer was canceled because the target file was deleted or already exists
        /// </summary>
        CanceledNotNeeded,
        /// <summary>
        /// Indicates the entire pipeline session was canceled and the download fragment client stopped
        /// </summary>
        CanceledSession
    }
}
