using Velvarel.Control.Client.Model;

namespace Velvarel.Control.Client.Pipeline.Upload
{
	/// <summary>
	/// Per-file state that block and fragment jobs report back to; cancellation comes from
	/// ICancelableJob. UploadToken is issued by the cloud and is separate from OperationId, so
	/// neither can stand in for the other. Failure only means something once CurrentUploadState
	/// shows a failure. Block success and failure return deferred events, while a cancel returns
	/// nothing. GetUploadSource hands out one stream shared by every fragment generator and throws
	/// IOException while it is already open. Each caller must therefore release it before another
	/// block can read.
	/// </summary>
	internal interface IFileUploadContext : ICancelableJob
	{
		/// <summary>
		/// The identifier of this file upload.
		/// </summary>
		FileUploadId Id { get; }

		/// <summary>
		/// The identifier for the containing folder.
		/// </summary>
		ulong FolderId { get; }

		/// <summary>
		/// The encryption key used for uploading this file.
		/// </summary>
		byte[] CryptoKey { get; }

		/// <summary>
		/// The filename, without path.
		/// </summary>
		string ShortName { get; }

		/// <summary>
		/// The SFFileRecord for this upload, including all block hashes.
		/// </summary>
		FolderItem FileRecord { get; }

		/// <summary>
		/// The upload-token generated on the cloud and independent of the <see cref="ICancelableJob.OperationId"/>
		/// </summary>
		ulong UploadToken { get; }

		/// <summary>
		/// The current <see cref="FileUploadState"/> this <see cref="FileUploadJob"/> is in.
		/// </summary>
		FileUploadState CurrentUploadState { get; }

		/// <summary>
		/// The error, if any, for when this upload <see cref="CurrentUploadState">failed</see>.
		/// </summary>
		System.Exception Failure { get; }

		/// <summary>
		/// The <see cref="ICloudControlClient"/> responsible for a particular file
		/// </summary>
		ICloudControlClient CloudClient { get; }

		/// <summary>
		/// A hub for various upload related events.
		/// </summary>
		IVelvarelClientEvents Events { get; }

		/// <summary>
		/// The file size.
		/// </summary>
		long FileSize { get; }

		/// <summary>
		/// The <see cref="Velvarel.Control.Client.Model.TransferReason"/> for this upload, either foreground or background.
		/// </summary>
		TransferReason UploadReason { get; }

		/// <summary>
		/// Gets a deferred event to properly complete a given block upload.
		/// </summary>
		IDeferredEvent GetCommitBlockEvent(BlockUploadJob uploadJob, BlockUploadResult completeRequest);

		/// <summary>
		/// Called when a fragment has finished uploading.
		/// </summary>
		void FragmentIsTransferred(byte fragmentNumber);

		/// <summary>
		/// Called when a block upload finishes.
		/// </summary>
		/// <remarks>
		/// If <paramref name="wasSkipped"/> is <b>true</b> the work to stream this block was skipped 
		/// because the block was already saved locally with deduping.
		/// </remarks>
		IDeferredEvent BlockUploadSucceeded(uint blockNumber, bool wasSkipped = false);

		/// <summary>
		/// Called when a block upload fails.
		/// </summary>
		IDeferredEvent BlockUploadFailed(uint blockNumber, System.Exception error);

		/// <summary>
		/// Called when <b>any</b> block upload is cancelled.
		/// </summary>
		void BlockUploadCancelled(uint blockNumber);

		/// <summary>
		/// Opens a read-only stream of the entire file for processing.  This method should be called with caution
		/// as the <see cref="System.IO.Stream"/> is shared for all <see cref="IFragmentGeneratorContext"/>.
		/// </summary>
		/// <exception cref="System.IO.IOException">if the stream is already open.</exception>
		System.IO.Stream GetUploadSource();

		/// <summary>
		/// Creates a new <see cref="BaseItemEventArgs"/> representing this upload.
		/// </summary>
		T CreateItemEventArgs<T>(System.Exception failure = null, bool cancelled = false) where T : BaseItemEventArgs, new();
	}
}
