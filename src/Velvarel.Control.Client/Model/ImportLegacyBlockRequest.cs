/*
 * Request that imports a legacy block by overlay ID, with its fragment hashes keyed by byte.
 */
using System.Collections.Generic;
using Velvarel.Core;
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model
{
	public class ImportLegacyBlockRequest
	{
		public OverlayId LegacyBlockId { get; set; }
		public Dictionary<byte, byte[]> FragmentHashes { get; set; }
	}
}
