/*
 * Request that finishes a file upload with its size, checksum, per-block hashes and sync info.
 */
using System.Collections.Generic;
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model
{
	public class FileCompleteRequest
	{
		public long Size { get; set; }
		public byte[] Checksum { get; set; }
		public IList<byte[]> BlockHashes { get; set; }
		public ItemSyncInfo SyncInfo { get; set; }
	}
}
