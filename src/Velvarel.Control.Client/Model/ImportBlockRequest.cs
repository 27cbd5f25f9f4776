/*
 * Request that registers a block by folder, hash, size and format, with fragment hashes keyed by
 * byte.
 */
using System.Collections.Generic;
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model
{
	public class ImportBlockRequest
	{
		public ulong FolderId { get; set; }
		public byte[] Hash { get; set; }
		public uint Size { get; set; }
		public byte Format { get; set; }
		public Dictionary<byte, byte[]> FragmentHashes { get; set; }
	}
}
