/*
 * An ItemChange with an extra Tick, built from raw creation data, from a summary and item id, or
 * by copying an existing change; ToString renders it for logs.
 */
using System;
using Velvarel.Core;
using Velvarel.Core.Synchronization;

namespace Velvarel.Node.Sync
{
    class SyncFolderItem : ItemChange
    {
        public SyncFolderItem(UInt16 depth, ReplicaId creationReplicaId, UInt64 creationTick, string relativePath)
            : base(depth, creationReplicaId, creationTick, relativePath) { }

        public SyncFolderItem(SyncSummary summary, ItemId itemId, string relativePath)
            : base(summary, itemId, relativePath, false, false) { }

        /// <summary>
        /// Copies only the listed ItemChange properties. Tick is not copied, so it stays 0 until
        /// set.
        /// </summary>
        public SyncFolderItem(ItemChange item)
        {
            Id = item.Id;
            ChangeVersion = item.ChangeVersion;
            Checksum = item.Checksum;
            CreationVersion = item.CreationVersion;
            IsSubFolder = item.IsSubFolder;
            IsTombstone = item.IsTombstone;
            RelativePath = item.RelativePath;
            Size = item.Size;
            ModifiedTimeUtc = item.ModifiedTimeUtc;
            BlockHashes = item.BlockHashes;
        }

        public UInt64 Tick { get; set; }

        public override string ToString()
        {
            // Doubled braces print literal braces. A folder gets a trailing "/" after its path, a
            // tombstone shows "TOMBSTONE", and the checksum bytes are printed through
            // Util.ByteArrayToString.
            const string formatString = "{{ '{0}{1}' {2} [{3} {4}] {5} bytes tick = {6} checksum = {7}, modifiedTime = {8} }}";
            return String.Format(
                formatString,  RelativePath, IsSubFolder ? "/" : String.Empty, 
                IsTombstone ? "TOMBSTONE" : String.Empty, CreationVersion, ChangeVersion, Size,
                Tick, Util.ByteArrayToString(Checksum), ModifiedTimeUtc);
        }
    }
}
