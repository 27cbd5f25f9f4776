namespace Velvarel.Control.Client.Pipeline
{
    /// <summary>
    /// IBlockDownloadContext extends this interface. IBlockUploadContext does not. Cancel returns
    /// nothing, so it cannot report whether the cancellation took effect.
    /// </summary>
    interface ICancelableJob
    {
        /// <summary>
        /// Requests that the pipeline stop processing as soon as [someone] notices the cancellation. All fragment clients should
        /// recognize the cancel, and any transfer request made will immediately process into a cancel transfer state.
        /// </summary>
        void Cancel();
    }
}
