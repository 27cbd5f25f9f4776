using System;

namespace Velvarel.Control.Client.Pipeline.Download
{
    /// <summary>
    /// Per-block state shared with the fragment download clients. Each returned IDeferredEvent must
    /// be dispatched once, and EndDispatch may only be called once, as with IAsyncResult.
    /// </summary>
    interface IBlockDownloadContext : ICancelableJob
    {
        /// <summary>
        /// 1-13 alphanumeric identifier for the context in the job
        /// </summary>
        string ShortName { get; }

        /// <summary>
        /// AES key for this block, this must survive the context  
        /// </summary>
        byte[] CryptoKey { get; }

        /// <summary>
        /// Gets the FolderId
        /// </summary>
        ulong FolderId { get; }

        /// <summary>
        /// The same client must serve every fragment of the block, since FolderId belongs to this
        /// context.
        /// </summary>
        ICloudControlClient CloudClient { get; }

        /// <summary>
        /// Mask used by the caller to report UI changes on the pipeline. On the server side, this value can always be nulled
        /// </summary>
        IVelvarelClientEvents Events { get; }

        /// <summary>
        /// Reports that the rs fragment was confirmed to exist on the host and just went to InCache
        /// </summary>
        /// <param name="fragmentNumber">The index of the piece of the message to report done.</param>
        void FragmentIsTransferred(byte fragmentNumber);

        /// <summary>
        /// Creates an IDeferredEvent to invoke this class' OnBlockDownloadReassembled event. Pass the result of this method
        /// to IDecryption builder if successful; do not pass if the result is a failure or cancel.
        /// </summary>
        IDeferredEvent BlockDownloadReassembled(uint blockNumber);

        /// <summary>
        /// Creates an IDeferredEvent to raise throw the corresponding event in a separate thread.
        /// </summary>
        /// <param name="blockNumber">The block number that failed</param>
        /// <param name="failure">The failure that prompted this veto</param>
        /// <returns>An IDeferredEvent containining the required data to execute the corresponding event handler on a separate thread</returns>
        IDeferredEvent BlockDownloadFailed(uint blockNumber, Exception failure);

        /// <summary>
        /// This returns void rather than an IDeferredEvent, so unlike BlockDownloadFailed there is
        /// nothing to dispatch.
        /// </summary>
        void BlockDownloadCancelled(uint blockNumber);

        /// <summary>
        /// Reports that the transformed block stream was successfully written and is hereby queued to Upload
        /// </summary>
        /// <param name="tempFileName">The full path to the successful output</param>
        IDeferredEvent ReassemblySucceeded(string tempFileName);

        /// <summary>
        /// Failure counterpart of ReassemblySucceeded. Either one is returned as a deferred event
        /// and must be dispatched by the caller.
        /// </summary>
        IDeferredEvent ReassemblyFailed(Exception failure);

        /// <summary>
        /// Builds and initialized an item transfer argument event arg object with failure and cancel reason if given.
        /// </summary>
        T CreateItemEventArgs<T>(Exception failure = null, bool cancelled = false) where T : BaseItemEventArgs, new();
    }
}
