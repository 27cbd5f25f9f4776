/*
 * Holds shared constants; one GiB is 1024 × 1024 × 1024 = 1,073,741,824 bytes.
 */
namespace Velvarel.Node.Application
{
	public static class Constants
	{
		public const long BytesPerGiB = 1024L * 1024L * 1024L;
	}
}
