/*
 * Fragment-level event data that places a fragment within its block and gives its size and bytes
 * transferred.
 */
namespace Velvarel.Control.Client
{
	public class FragmentItemEventArgs : BaseItemEventArgs
	{
    	public uint BlockNumber { get; set; }
    	public byte FragmentNumber { get; set; }
    	public long FragmentSize { get; set; }
    	public uint BytesTransferred { get; set; }
	}
}
