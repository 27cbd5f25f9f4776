/*
 * Tests the block codec in the current block format, which splits a block into fragments under a
 * key. Encode writes a block into one memory stream per target fragment. Decode rebuilds the block
 * from a chosen set of fragment positions and also returns the hash that DecodeBlock computes,
 * which the tests compare with SHA-1 of the original bytes. The cases show that MinFragments
 * fragments are enough, whether the first, the last or a random set, and that one fewer throws.
 * They also show that a corrupted fragment in the set changes the hash, and that a small block can
 * be rebuilt from parity positions alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Velvarel.Control.Client.Encoder;
using Velvarel.Control.Client.Model;
using Xunit;

namespace Velvarel.Tests
{
    public class CodecTests
    {
        /// <summary>
        /// Every test uses the format the codec writes now, so fragment counts below come from it
        /// rather than from constants.
        /// </summary>
        private static readonly BlockFormat Format = BlockFormat.GetBlockFormat(FileBlockCodec.CurrentBlockFormat);

        private static byte[] RandomBytes(int count, int seed)
        {
            var bytes = new byte[count];
            new Random(seed).NextBytes(bytes);
            return bytes;
        }

        // A block that fills all data fragments and ends in a partial stripe and a partial AES block.
        private static byte[] FullBlock()
        {
            return RandomBytes(Format.MinFragments * Format.StripSize + 1001, 1);
        }

        private static Dictionary<int, byte[]> Encode(byte[] block, byte[] key)
        {
            // Each target position, 0 through TargetFragments minus 1, gets its own stream, so
            // every fragment the encoder writes can be read back by position.
            var streams = Enumerable.Range(0, (int)Format.TargetFragments).ToDictionary(i => i, i => (Stream)new MemoryStream());
            FileBlockCodec.EncodeBlock(Format.Id, new byte[4096], new MemoryStream(block), block.Length, key, streams);
            return streams.ToDictionary(s => s.Key, s => ((MemoryStream)s.Value).ToArray());
        }

        private static byte[] Decode(Dictionary<int, byte[]> fragments, IEnumerable<int> positions, int size, byte[] key, out byte[] hash)
        {
            var output = new MemoryStream();
            // Only the chosen positions are offered to the decoder; all other fragments act as
            // lost.
            var inputs = positions.ToDictionary(i => i, i => (Stream)new MemoryStream(fragments[i]));
            hash = FileBlockCodec.DecodeBlock(Format.Id, size, new byte[4096], key, inputs, output);
            return output.ToArray();
        }

        private static byte[] Sha1(byte[] data)
        {
            using (var sha1 = SHA1.Create())
            {
                return sha1.ComputeHash(data);
            }
        }

        [Fact]
        public void BlockDecodesFromAnyMinimumSetOfFragments()
        {
            var block = FullBlock();
            var key = RandomBytes(32, 2);
            var fragments = Encode(block, key);
            var random = new Random(3);
            // Three choices of exactly MinFragments positions: the first ones, which are the data
            // positions; the last ones, mostly or all parity; and a random set fixed by seed 3.
            var selections = new[]
            {
                Enumerable.Range(0, Format.MinFragments),
                fragments.Keys.Skip(fragments.Count - Format.MinFragments),
                fragments.Keys.OrderBy(k => random.Next()).Take(Format.MinFragments).ToList()
            };

            foreach (var positions in selections)
            {
                byte[] hash;
                Assert.Equal(block, Decode(fragments, positions, block.Length, key, out hash));
                Assert.Equal(Sha1(block), hash);
            }
        }

        [Fact]
        public void TooFewFragmentsFail()
        {
            var block = FullBlock();
            var key = RandomBytes(32, 4);
            var fragments = Encode(block, key);
            byte[] hash;
            // Skip(1).Take(MinFragments - 1) leaves the set one fragment short of the minimum, and
            // the decoder must reject it; ThrowsAny accepts any exception type.
            Assert.ThrowsAny<Exception>(() => Decode(fragments, fragments.Keys.Skip(1).Take(Format.MinFragments - 1), block.Length, key, out hash));
        }

        [Fact]
        public void CorruptFragmentGivesWrongHash()
        {
            var block = FullBlock();
            var key = RandomBytes(32, 5);
            var fragments = Encode(block, key);
            // Flips one bit in byte 7 of the first parity fragment, at position MinFragments.
            fragments[Format.MinFragments][7] ^= 0x40;
            byte[] hash;
            // The window starts at MinFragments / 2 and holds MinFragments positions, so it always
            // includes the corrupted one; if MinFragments were 8, positions 4 to 11 would be used,
            // 8 among them. Decoding is expected to succeed, with the damage showing only in the
            // hash.
            Decode(fragments, fragments.Keys.Skip(Format.MinFragments / 2).Take(Format.MinFragments), block.Length, key, out hash);
            Assert.NotEqual(Sha1(block), hash);
        }

        [Fact]
        public void SmallBlockRoundTripsWithFolderKey()
        {
            var folder = new Folder { EncryptionKey = RandomBytes(32, 6) };
            var block = RandomBytes(5000, 7);
            var fragments = Encode(block, folder.EncryptionKey);
            // The first 64 bytes of fragment 0 differ from the block itself, so the data is not
            // written out as given.
            Assert.NotEqual(block.Take(64), fragments[0].Take(64));

            byte[] hash;
            // CountDataFragments gives how many data fragments a 5000-byte block fills; the same
            // number of positions from MinFragments upward are decoded, with no data fragment at
            // all.
            var parity = fragments.Keys.Where(k => k >= Format.MinFragments).Take((int)Format.CountDataFragments((uint)block.Length)).ToList();
            Assert.Equal(block, Decode(fragments, parity, block.Length, folder.EncryptionKey, out hash));
            Assert.Equal(Sha1(block), hash);
        }
    }
}
