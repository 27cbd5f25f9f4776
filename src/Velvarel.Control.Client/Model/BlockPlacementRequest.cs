/*
 * Request body that names a block both by overlay ID and by numeric legacy ID.
 */
using Velvarel.Core;
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model
{
	public sealed class BlockPlacementRequest
	{
		public OverlayId BlockId { get; set; }
		public ulong LegacyBlockId { get; set; }
	}
}
