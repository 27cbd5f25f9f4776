/*
 * Describes one file or folder entry: path, folder and tombstone flags, sizes, modification time,
 * identity and versions, checksum and the blocks that make up its content. Contents nests child
 * entries, so a folder can carry a tree of metadata.
 */
using System;
using System.Collections.Generic;
using Velvarel.Core;
using Velvarel.Core.Serialization;
using Velvarel.Core.Synchronization;

namespace Velvarel.Control.Client.Model
{
    [ModelSerializable]
    public class ItemMetadata
    {
        public ItemMetadata()
        {
            // Only Blocks starts as an empty list, and Contents stays null until assigned.
            Blocks = new List<FileBlock>();
        }

        public string RelativePath { get; set; }
        public bool IsSubFolder { get; set; }
        public bool IsTombstone { get; set; }
        public long? Size { get; set; }
        public long? RedundantSize { get; set; }
        public DateTime? ModifiedTimeUtc { get; set; }
        public IList<ItemMetadata> Contents { get; set; }
        public bool IsRestorable { get; set; }
        public ItemId ItemId { get; set; }
        public VersionElement CreationVersion { get; set; }
        public VersionElement ChangeVersion { get; set; }

        public byte[] Checksum { get; set; }
        public IList<FileBlock> Blocks { get; set; }

        public override string ToString()
        {
            // Null Blocks counts as 0, a null Size or ModifiedTimeUtc prints as empty text, and
            // the doubled braces emit literal { and }.
            return string.Format("{{ '{0}' {1} bytes {2} blocks modifiedTime = {3}, checksum = {4} }}", RelativePath, Size, Blocks != null ? Blocks.Count : 0, ModifiedTimeUtc, Util.ByteArrayToString(Checksum));
        }
    }
}
