using System.Collections.Generic;
using System.Linq;
using Velvarel.Core;

namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// How a block is cut into Reed-Solomon fragments. A block is encoded in stripes of MinFragments * StripSize bytes;
    /// each stripe adds StripSize bytes to every fragment. A block shorter than one stripe leaves its trailing data
    /// fragments all zero: those are not stored. Any MinFragments of the stored fragments decode the block.
    /// </summary>
    public class BlockFormat
    {
        /// <summary>
        /// The format of legacy blocks, whose key is the block hash.
        /// </summary>
        public const byte LegacyEncryption = 1;

        /// <summary>
        /// Both formats have 64 data fragments, a 64 MiB maximum block and 4096-byte strips. They
        /// differ only in total fragments: 192 or 96.
        /// </summary>
        private static readonly BlockFormat[] Formats =
        {
            new BlockFormat(LegacyEncryption, 64, 192, 64 * 1024 * 1024, 4096),
            new BlockFormat(2, 64, 96, 64 * 1024 * 1024, 4096)
        };

        private BlockFormat(short id, byte minFragments, byte targetFragments, uint maxBlockSize, int stripSize)
        {
            Id = id;
            MinFragments = minFragments;
            TargetFragments = targetFragments;
            MaxBlockSize = maxBlockSize;
            StripSize = stripSize;
        }

        public short Id { get; private set; }

        /// <summary>
        /// The number of data fragments, and of fragments needed to decode a block.
        /// </summary>
        public byte MinFragments { get; private set; }

        /// <summary>
        /// The number of fragments (data and error correction) of a full block.
        /// </summary>
        public byte TargetFragments { get; private set; }

        public uint MaxBlockSize { get; private set; }

        public int StripSize { get; private set; }

        /// <summary>
        /// The size of a fragment of a full block.
        /// </summary>
        public uint FragmentSize
        {
            // 64 MiB / 64 = 1 MiB for both formats.
            get { return MaxBlockSize / MinFragments; }
        }

        public static BlockFormat GetBlockFormat(short id)
        {
            // Returns null for an unknown id.
            return Formats.FirstOrDefault(f => f.Id == id);
        }

        public uint CountDataFragments(uint blockSize)
        {
            // This is ceil(blockSize / StripSize), capped at MinFragments, for example 10000 bytes
            // gives 3. The long arithmetic keeps sizes near uint.MaxValue from overflowing.
            return (uint)System.Math.Min(MinFragments, ((long)blockSize + StripSize - 1) / StripSize);
        }

        public uint CountErrorCorrectionFragments(uint blockSize)
        {
            // An empty block stores no fragments at all. Any other block gets the full count, for
            // example 96 - 64 = 32.
            return blockSize == 0 ? 0u : (uint)(TargetFragments - MinFragments);
        }

        public uint CountTotalFragments(uint blockSize)
        {
            return CountDataFragments(blockSize) + CountErrorCorrectionFragments(blockSize);
        }

        public uint GetFragmentSize(uint blockSize)
        {
            // One stripe is 64 * 4096 = 262144 bytes. A 300000-byte block spans 2 stripes, so each
            // fragment is 8192 bytes.
            long stripeSize = (long)MinFragments * StripSize;
            return (uint)((blockSize + stripeSize - 1) / stripeSize * StripSize);
        }

        public long CountTotalBlocksInFile(long fileSize)
        {
            return (fileSize + MaxBlockSize - 1) / MaxBlockSize;
        }

        public uint CountTotalFragmentsInFile(ulong fileSize)
        {
            // For format 2, a file of 64 MiB plus 1 byte has 96 fragments for its full block plus
            // 1 + 32 for the rest, 129 in all. A remainder of zero adds none.
            return (uint)(fileSize / MaxBlockSize) * CountTotalFragments(MaxBlockSize) + CountTotalFragments((uint)(fileSize % MaxBlockSize));
        }

        /// <summary>
        /// The id of a legacy block: the SHA-1 of its data fragments' hashes in position order.
        /// </summary>
        public byte[] DeriveBlockId(IDictionary<byte, HashId> fragmentHashes, uint blockSize)
        {
            var dataFragments = CountDataFragments(blockSize);
            var bytes = fragmentHashes.Where(f => f.Key < dataFragments).OrderBy(f => f.Key).SelectMany(f => f.Value.GetBytes()).ToArray();
            return CryptoUtil.GetChecksumSHA1(bytes);
        }
    }
}
