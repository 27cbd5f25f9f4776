/*
 * Recovery plan for one file: its folder, relative path and, for each block, the block number, ID
 * and hash. FileRecoveryBlockInfo values can be set only through its three-argument constructor.
 */
namespace Velvarel.Control.Client.Model
{
	public class FileRecoveryResponse
	{
		public ulong FolderId { get; set; }
		public string RelativePath { get; set; }
		public FileRecoveryBlockInfo[] BlockRecoveryInfo { get; set; }
	}

	public class FileRecoveryBlockInfo
	{
		public FileRecoveryBlockInfo()
		{
		}

		public FileRecoveryBlockInfo(ulong blockId, uint blockNumber, byte[] blockHash)
		{
			BlockNumber = blockNumber;
			BlockId = blockId;
			BlockHash = blockHash;
		}

		public uint BlockNumber { get; private set; }
		public ulong BlockId { get; private set; }
		public byte[] BlockHash { get; private set; }
	}
}
