using System.Collections.Generic;
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// A block of a file in the cloud and where its fragments are stored.
    /// </summary>
    [ModelSerializable]
    public class FileBlock
    {
        public ulong BlockId { get; set; }
        public uint Number { get; set; }
        /// <summary>
        /// Unsigned 32-bit, at most 4294967295.
        /// </summary>
        public uint Size { get; set; }
        public short Format { get; set; }
        public byte[] Hash { get; set; }
        /// <summary>
        /// Keyed by a byte, so a block holds at most 256 fragments.
        /// </summary>
        public IDictionary<byte, Fragment> Fragments { get; set; }
    }
}
