using System.Collections.Generic;
using Velvarel.Control.Client.Pipeline.Download;

namespace Velvarel.Control.Client.Model
{
	/// <summary>
	/// Outcome of downloading one block. It holds per-fragment results, the transfer reason and two
	/// byte counters that count differently.
	/// </summary>
	public class BlockDownloadResult
	{
		/// <summary>
		/// Keyed by fragment number.
		/// </summary>
		public IDictionary<byte, DownloadFragmentResult> TargetResults { get; set; }

		public TransferReason Reason { get; set; }

		/// <summary>
		/// This is used to count bytes transferred as a percentage of the previously estimated overall file size.
		/// Partial reads from buffered data affect the amount, 
		/// so that the display isn't confused by actual progress in the face of a system change that decreases read pointer.
		/// This count differs from <see cref="BytesTransferredUnnecessarily"/> in that buffered data from discarded early or later blocks is included,
		/// even if it gets read again.
		/// BUT it excludes network bytes from extra fragments requested to support fragment reader pipeline so that download progress stalls as needed.
		/// </summary>
		/// <value>
		/// The bytes transferred and used.
		/// </value>
		public long BytesTransferredAndUsed { get; set; }

		/// <summary>
		/// This counts all bytes used or not by the download, including each successive read that duplicates buffered data from previous reads.
		/// So it can exceed the download size.
		/// BUT it excludes network bytes from extra fragments requested to support fragment reader pipeline so that download progress stalls as needed.
		/// </summary>
		/// <value>
		/// The bytes transferred unnecessarily. Includes duplicates of buffered data that have been already saved to the file.
		/// </value>
		public long BytesTransferredUnnecessarily { get; set; }
	}
}
