/*
 * Statistics for one folder: ID, largest tick, last update time, and counts of files, subfolders
 * and tombstones. It also holds used and redundant space, incomplete work, and nullable limits on
 * version count and age.
 */
using System;
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model
{
	public class FolderStats
	{
		public ulong Id { get; set; }
		
		public ulong LargestTick { get; set; }

		public DateTime LastUpdateTime { get; set; }

		public long FileCount { get; set; }

		public long SubFolderCount { get; set; }

		public long TombstoneCount { get; set; }

		public long UsedSpace { get; set; }

		public long RedundantUsedSpace { get; set; }

		public long IncompleteFileCount { get; set; }

		public long IncompleteBlockCount { get; set; }

		public long IncompleteBlockRedundantSize { get; set; }

		public ushort? MaximumFileVersions { get; set; }

		public ushort? MaximumFileAgeInDays { get; set; }
	}
}
