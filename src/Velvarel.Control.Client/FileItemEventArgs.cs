/*
 * File-level event data that adds size, block count and fragment counts to the shared item fields.
 */
namespace Velvarel.Control.Client
{
	public class FileItemEventArgs : BaseItemEventArgs
	{
    	public long FileSize { get; set; }
    	public uint BlockCount { get; set; }
    	public uint FragmentCount { get; set; }    	
    	public uint TransferredFragmentCount { get; set; }
	}
}
