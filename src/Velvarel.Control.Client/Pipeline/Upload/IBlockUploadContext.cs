using Velvarel.Control.Client.Model;
using Velvarel.Core;

namespace Velvarel.Control.Client.Pipeline.Upload
{
    /// <summary>
    /// Per-block state shared with the fragment upload clients. It does not extend ICancelableJob,
    /// so cancellation is reported per fragment through FragmentUploadCancelled. That method
    /// returns void, while success and failure return an IDeferredEvent that has to be dispatched.
    /// BlockId is nullable, AliasId is not. All fragment clients share one UploadTargetSet, so
    /// per-target completion results are kept in one place. UploadReason decides whether a regular
    /// block or a placeholder is sent.
    /// </summary>
    interface IBlockUploadContext
    {
        /// <summary>
        /// Unique name of this block
        /// </summary>
        string LongName { get; }

        /// <summary>
        /// Id that only exists in the metadata table (does not exist in shards).
        /// </summary>
        OverlayId AliasId { get; }

        /// <summary>
        /// Id of the newly added block in the shard (exists at this point).
        /// </summary>
        ulong? BlockId { get; }

        /// <summary>
        /// The blockid that was assigned to this block (primary and secondary are not individually assigned)
        /// </summary>
        FileUploadId FileId { get; }

        /// <summary>
        /// Gets the FolderId
        /// </summary>
        ulong FolderId { get; }

        /// <summary>
        /// The owner of this block
        /// </summary>
        ICloudControlClient CloudClient { get; }

        /// <summary>
        /// Callback object to use to report upload progress of each fragment.
        /// </summary>
        IVelvarelClientEvents Events { get; }

        /// <summary>
        /// The set of upload targets shared with all fragment clients and which keeps track of each individual targets completion results
        /// </summary>
        UploadTargetSet TargetSet { get; }
        /// <summary>
        /// Based on the type of block being uploaded will determine the reason we are uploading either a regular block or place holder
        /// </summary>
        TransferReason UploadReason { get; }

        /// <summary>
        /// Reports that a given fragment has been read from disk or in memory stream and processing was stopped due to a cancel request
        /// </summary>
        /// <param name="fragmentNumber">The index of the piece of the message to report done.</param>
        void FragmentUploadCancelled(byte fragmentNumber);

        /// <summary>
        /// Reports that a given fragment has been uploaded to a Node and validated to match the unencrypted fragment hash. If this
        /// is false, then FireBlockValidationFailed event is to be raised.
        /// </summary>
        /// <param name="fragmentNumber">The index of the piece of the message to report done.</param>
        IDeferredEvent FragmentUploadSucceeded(byte fragmentNumber);

        /// <summary>
        /// Reports that this job had a surprising failure that bubbled up to the block level.
        /// </summary>
        /// <param name="fragmentNumber">The index of the piece of the message to report done.</param>
        /// <param name="error">If specified, indicates this iteration ended with we got a general failure.</param>
        IDeferredEvent 
            FragmentUploadFailed(byte fragmentNumber, System.Exception error);

        /// <summary>
        /// Builds a FragmentItemEventArgs instance with Failure and Cancelled assigned
        /// </summary>
        FragmentItemEventArgs 
            CreateFragmentItemEventArgs(System.Exception failure = null, bool cancelled = false);
    }
}
