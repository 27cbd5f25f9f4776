/*
 * Serializable record of one pending transfer, used for status display. Equality uses only ItemId
 * and Direction, so two entries for the same item and direction are equal whatever their path,
 * size, status or progress. Equals(object) accepts only exactly FileInProgress, not subclasses.
 */
using System;
using Velvarel.Core.Synchronization;

namespace Velvarel.Control.Client.Model
{
	/// <summary>
	/// A simple data class to represent an item in the pending uploads queue reported by the MUI.
	/// </summary>
	[Serializable]
	public class FileInProgress : IEquatable<FileInProgress>
	{
		public FileTransferDirection Direction { get; set; }
		public string NodeName { get; set; }
		public ItemId ItemId { get; set; }
		public string RelativePath { get; set; }
		public long Size { get; set; }
		public FileInProgressStatus Status { get; set; }
		public int PercentComplete { get; set; }

		public bool Equals(FileInProgress other)
		{
			if(ReferenceEquals(null, other))
			{
				return false;
			}

			if(ReferenceEquals(this, other))
			{
				return true;
			}

			return other.ItemId.Equals(ItemId) && other.Direction.Equals(Direction);
		}

		public override bool Equals(object obj)
		{
			if(ReferenceEquals(null, obj))
			{
				return false;
			}

			if(ReferenceEquals(this, obj))
			{
				return true;
			}

			if(obj.GetType() != typeof(FileInProgress))
			{
				return false;
			}
			return Equals((FileInProgress)obj);
		}

		public override int GetHashCode()
		{
			// ItemId's hash is multiplied by 397 before the XOR so it does not simply cancel
			// against Direction's hash.
			return ItemId.GetHashCode() * 397 ^ Direction.GetHashCode();
		}
	}
}
