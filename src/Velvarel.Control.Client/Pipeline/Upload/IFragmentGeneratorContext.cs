using System.Collections.Generic;
using Velvarel.Control.Client.Model;
using Velvarel.Core;

namespace Velvarel.Control.Client.Pipeline.Upload
{
	/// <summary>
	/// Per-block view used to cut one block of the file into fragments. BlockOffset and BlockSize
	/// locate the block inside the shared upload stream. Fragment numbers are bytes, so a block can
	/// address at most 256 fragments. GetFragments returns an empty dictionary, not null, when
	/// nothing matches. A null batch on failure means the whole block failed.
	/// </summary>
	internal interface IFragmentGeneratorContext
	{
		/// <summary>
		/// The file name, includes the full path.
		/// </summary>
		string LongName { get; }

		/// <summary>
		/// Zero based number; indicates the position of this <see cref="FragmentGeneratorJob">block</see> relative to all other blocks.
		/// </summary>
		uint BlockNumber { get; }

		/// <summary>
		/// The size of the source block in bytes.
		/// </summary>
		uint BlockSize { get; }

		/// <summary>
		/// The offset in the file where this block begins.
		/// </summary>
		long BlockOffset { get; }

		/// <summary>
		/// Block encryption and splitting format (RS encoding parameters).
		/// </summary>
		BlockFormat Format { get; }

		/// <summary>
		/// The encryption key used to create the block.
		/// </summary>
		byte[] CryptoKey { get; }

		/// <summary>
		/// The current <see cref="BlockUploadJob.State">state</see> this block is in.
		/// </summary>
		BlockUploadJob.State CurrentState { get; }

		/// <summary>
		/// Whether the block has been encrypted before previously (used to detect decryption corruption).
		/// </summary>
		bool PreviouslyEncrypted { get; }

		/// <summary>
		/// Gets a dictionary of selected <see cref="FragmentUploadJob"/> from this block, or empty if none are found.
		/// </summary>
		Dictionary<byte, FragmentUploadJob> GetFragments(ICollection<byte> fragmentNumbers);

		/// <summary>
		/// Called when fragment generation has <b>completed successfully</b>.
		/// </summary>
		IDeferredEvent FragmentGenerationSucceeded(IDictionary<byte, HashId> fragHashes, byte[] blockHash);

		/// <summary>
		/// Called when fragment generation <b>fails</b>.
		/// </summary>
		/// <param name="batch">The <see cref="FragmentBatch"/> that failed, if any or <see langword="null"/>.</param>
		/// <param name="error">The error causing the batch or the block to fail.</param>
		IDeferredEvent FragmentGenerationFailed(FragmentBatch batch, System.Exception error);
	}
}
