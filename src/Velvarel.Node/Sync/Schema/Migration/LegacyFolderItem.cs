/*
 * One non-tombstone row of the legacy FolderItem table plus its block hashes, read by
 * LocalMigrator before conversion to SyncFolderItem; a NULL size is stored as -1.
 */
using System;
using System.Collections.Generic;

namespace Velvarel.Node.Sync.Schema.Migration
    {
    internal class LegacyFolderItem
        {
        public ulong Tick { get; set; }
        public string RelativePath { get; set; }
        public bool IsSubFolder { get; set; }
        public long Size { get; set; }
        public byte[] Checksum { get; set; }
        public DateTime ModifiedTimeUtc { get; set; }
        public IList<byte[]> BlockValidationHashes { get; set; }
        }
    }
