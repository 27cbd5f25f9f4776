/*
 * Block-level event data that adds the block number, sizes and fragment count to the shared item
 * fields.
 */
namespace Velvarel.Control.Client
{
	public class BlockItemEventArgs : BaseItemEventArgs
	{
    	public uint BlockNumber { get; set; }
    	public uint BlockSize { get; set; }
    	public uint RedundantBlockSize { get; set; }
    	public uint FragmentCount { get; set; }
	}
}
