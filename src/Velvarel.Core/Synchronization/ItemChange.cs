using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Velvarel.Core.Synchronization
{
    /// <summary>Metadata stored in the synchronization store, or the processed contract.
    /// Think of some sort of DTO without logic/utility functions.
    /// It needs to work completely independently from the implementation (i.e. no other dependencies on any
    /// helper/utility/other classes). This way the providers can be modified without affecting the store until
    /// they update it. For other things like save conflict, change batches to the providers, we can use the
    /// appropriate classes (e.g. save conflict should see the contents of the file if subfolder is false so should
    /// be able to call methods for that).
    /// </summary>
    public class ItemChange
    {
        public ItemChange()
        {
            // -1 marks the size as unknown until content has been measured.
            this.Size = -1;
        }

        /// <summary>
        /// Builds the item ID from its depth, creating replica and tick; every other field stays at
        /// its default.
        /// </summary>
        public ItemChange(ushort depth, ReplicaId creationReplicaId, ulong creationTick, string path)
        {
            this.Id = new ItemId(depth, creationReplicaId, creationTick);
            this.RelativePath = path;
            this.Size = -1;
        }

        /// <summary>
        /// Without a summary, CreationVersion stays null, because the replica key can only be
        /// looked up through one.
        /// </summary>
        public ItemChange(SyncSummary summary, ItemId id, string path, bool tombstone = false, bool subfolder = false)
        {
            this.Id = id;
            this.RelativePath = path;
            this.IsTombstone = tombstone;
            this.IsSubFolder = subfolder;
            this.Size = -1;
            if (summary != null)
            {
                this.CreationVersion = new VersionElement(summary.GetReplicaKey(id.CreationReplicaId), id.CreationTick);
            }
        }

        /// <summary>
        /// Shallow copy: BlockHashes and Checksum are reference types, so both instances share the
        /// same list and array.
        /// </summary>
        public ItemChange(ItemChange other)
        {
            this.BlockHashes = other.BlockHashes;
            this.ChangeVersion = other.ChangeVersion;
            this.Checksum = other.Checksum;
            this.CreationVersion = other.CreationVersion;
            this.Id = other.Id;
            this.IsSubFolder = other.IsSubFolder;
            this.IsTombstone = other.IsTombstone;
            this.ModifiedTimeUtc = other.ModifiedTimeUtc;
            this.RelativePath = other.RelativePath;
            this.Size = other.Size;
        }

        /// <summary>
        /// Leaves Id unset, so this form only suits changes that are identified by path alone.
        /// </summary>
        internal ItemChange(string path, bool tombstone = false, bool directory = false)
        {
            this.RelativePath = path;
            this.IsTombstone = tombstone;
            this.IsSubFolder = directory;
            this.Size = -1;
        }

        /// <summary>
        /// Gets or sets the ID for the item being changed.
        /// </summary>
        public ItemId Id { get; set; }

        /// <summary>
        /// Gets or sets the version at which this change was made, if known.
        /// </summary>
        public VersionElement ChangeVersion { get; set; }

        /// <summary>
        /// Gets or sets the version at which the item was originally created, if known.
        /// </summary>
        public VersionElement CreationVersion { get; set; }

        /// <summary>
        /// Gets or sets the relative path (to the sync folder) of the item.
        /// </summary>
        public string RelativePath { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the idea represented the creation or change of a sub-folder.
        /// </summary>
        public bool IsSubFolder { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the item was deleted.
        /// </summary>
        public bool IsTombstone { get; set; }

        /// <summary>
        /// Gets or sets the size of the content associated with the item, if known.
        /// </summary>
        public long Size { get; set; }

        /// <summary>
        /// Gets or sets the 20 byte SHA1 hash of the content associated with the item, if known.
        /// </summary>
        public byte[] Checksum { get; set; }

        /// <summary>
        /// Gets or sets the UTC time at which the content associated with the item was last modified, if known.
        /// </summary>
        public DateTime? ModifiedTimeUtc { get; set; }

        /// <summary>
        /// Gets or sets an optional list of block hashes which can be accessed by index to quickly request
        /// write blocks of data for a given change.
        /// </summary>
        public IList<byte[]> BlockHashes { get; set; }

        /// <summary>
        /// A directory path gets a trailing "/", and deleted items are marked TOMBSTONE.
        /// </summary>
        public override string ToString()
        {
            return string.Format(
                "{{ '{0}{1}' {2} {3} [{4} {5}] {6} bytes checksum = {7}, modifiedTime = {8} }}",
                RelativePath,
                IsSubFolder ? "/" : string.Empty,
                IsTombstone ? "TOMBSTONE" : string.Empty,
                Id,
                CreationVersion,
                ChangeVersion,
                Size,
                Util.ByteArrayToString(Checksum),
                ModifiedTimeUtc);
        }
    }
}
