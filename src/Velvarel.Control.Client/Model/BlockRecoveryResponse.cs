/*
 * Server answer that describes how to recover one block: its ID, commit token, format, size, known
 * fragments by position, downloadable positions and upload targets. Both string methods read
 * Fragments, FragmentPositions and Targets, so all three must be non-null before logging. ToString
 * shows only counts, while ToStringDetailed lists the items.
 */
using System.Collections.Generic;
using System.Linq;
using Velvarel.Core;

namespace Velvarel.Control.Client.Model
{
	public class BlockRecoveryResponse
	{
		public ulong BlockId { get; set; }
		public ulong BlockCommitToken { get; set; }
		public byte Format { get; set; }
		public uint Size { get; set; }
		public IDictionary<byte, Fragment> Fragments { get; set; }
		public ICollection<byte> FragmentPositions { get; set; }
		public ICollection<FragmentUploadTarget> Targets { get; set; }

		public override string ToString()
		{
			return string.Format("Recover BlockId={0} Commit={1} Fragments={2} Targets={3} Downloadable={4}",
				BlockId, BlockCommitToken, Fragments.Count, FragmentPositions.Count, Targets.Count);
		}

		public string ToStringDetailed()
		{
			return string.Format("Recover BlockId={0} Commit={1} Fragments={2} Targets={3} Downloadable={4}",
				  BlockId, BlockCommitToken,
				Util.ListToString(FragmentPositions),
				Util.ListToString(Targets),
				Util.ListToString(Fragments.Values));
		}
	}
}
