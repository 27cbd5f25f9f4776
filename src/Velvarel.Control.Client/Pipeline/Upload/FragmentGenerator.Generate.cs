/*
 * Turns one block of a source stream into its fragments as an iterator driven by
 * Async<GenerationResult>. Each fragment's write stream is opened and wrapped in a SHA-1 hashing
 * stream. The block is then read through a hashing, rate-limited reader and copied into a
 * Reed-Solomon encoder, passing through AES encryption unless the source is already encrypted. The
 * single yield waits for that copy. The block hash and every fragment hash are then gathered into
 * the GenerationResult set as outer.Return, and the finally releases the fragment streams and
 * hashers whether the copy succeeds or throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Velvarel.Control.Client.Encoder;
using Velvarel.Core;
using Velvarel.Core.Asynchronous;
using Velvarel.Core.IO;

namespace Velvarel.Control.Client.Pipeline.Upload {

    internal abstract partial class FragmentGenerator<T> {

        /// <summary>
        /// Encrypts the block with its key (unless it was encrypted before), Reed-Solomon encodes it into the
        /// fragments' streams and hashes the block as read and each fragment as written.
        /// </summary>
        protected IEnumerator<IAsyncResult> GenerateFragmentsAsync(Async<GenerationResult> outer, Stream sourceStream, IFragmentGeneratorContext block,
            ICollection<FragmentUploadJob> fragments, byte[] encodeBuffer) {
            // All three collections are filled together. The two dictionaries are keyed by
            // fragment number, so a duplicate number makes Add throw, and the finally then closes
            // the streams opened so far.
            var fragmentStreams = new List<Stream>(fragments.Count);
            var hashStreams = new Dictionary<int, Stream>(fragments.Count);
            var fragmentHashers = new Dictionary<int, HashAlgorithm>(fragments.Count);

            try {
                foreach (var fragment in fragments) {
                    var fragmentStream = fragment.GetFragmentStream(Velvarel.Core.FS.FileAccess.Write);
                    fragmentStreams.Add(fragmentStream);
                    fragmentHashers.Add(fragment.FragmentNumber, CryptoUtil.CreateSHA1ForLargeBuffers());
                    hashStreams.Add(fragment.FragmentNumber, new HashStream(fragmentStream, fragmentHashers[fragment.FragmentNumber], CryptoStreamMode.Write));
                }

                // When set, the injector runs after every fragment stream is open, so anything it
                // throws passes through the finally that closes them.
                if (GenerateFragmentsAsyncFaultInjector != null)
                    GenerateFragmentsAsyncFaultInjector();

                // Encryption pads the block with zeros to whole AES blocks; an encrypted source already holds that padding.
                var cipherBlockSize = (uint)InitializationVector.Length;
                // Rounds up to whole cipher blocks: a 1000-byte block with a 16-byte IV gives
                // (1000 + 15) / 16 * 16 = 1008.
                var encryptedSize = (block.BlockSize + cipherBlockSize - 1) / cipherBlockSize * cipherBlockSize;
                // A previously encrypted source is read at the padded size (1008 in the example
                // above), a plain one at its own size (1000).
                var bytesToRead = block.PreviouslyEncrypted ? encryptedSize : block.BlockSize;
                var format = block.Format;
                var matrix = FileBlockCodec.ValidateAndGetMatrix(format, encryptedSize, hashStreams);
                var result = new GenerationResult { FragmentHashes = new Dictionary<byte, HashId>(hashStreams.Count) };

                // The source must be seekable, since reading starts at the block's offset.
                sourceStream.Position = block.BlockOffset;
                using (var blockHasher = BlockHash.CreateValidationHashProvider(block.BlockSize)) {
                    using (var aes256 = GetAES256(block.BlockSize))
                    using (var encryptor = block.PreviouslyEncrypted ? null : aes256.CreateEncryptor(block.CryptoKey, InitializationVector))
                    using (var reedSolomonStream = ReedSolomonStream.Create((int)format.MaxBlockSize, format.StripSize, matrix, hashStreams, ReedSolomonStreamMode.Encode, false))
                    using (var encodeStream = encryptor == null ? (Stream)reedSolomonStream : new AsyncCryptoStream(reedSolomonStream, encryptor, CryptoStreamMode.Write))
                    using (var hashStream = new HashStream(sourceStream, blockHasher, CryptoStreamMode.Read))
                    using (var throttledStream = RateLimitedStage.CreateThrottledStream(hashStream, false)) {
                        // Copies at most bytesToRead bytes through encodeBuffer, and the iterator
                        // resumes only when the copy completes.
                        yield return Async<long>.BeginExecute(x => throttledStream.CopyToAsyncBoundedRead(x, encodeStream, bytesToRead,
                            new ArraySegment<byte>(encodeBuffer)), outer, null);
                        var bytesRead = Async<long>.EndExecute(outer.DequeueAsyncResult());

                        // A source that ends early gives a short count and fails the block.
                        if (bytesRead != bytesToRead)
                            throw new IOException(string.Format("expected to read {0} bytes of block [{1}], but read {2}", bytesToRead, block.LongName, bytesRead));
                    }

                    // Read only after the using block has disposed the streams over the hasher.
                    result.BlockHash = blockHasher.Hash;
                }

                // Closing a hash stream completes its hash.
                foreach (var fragment in hashStreams) {
                    fragment.Value.Close();
                    // Fragment numbers are stored as byte keys in the result.
                    result.FragmentHashes.Add((byte)fragment.Key, new HashId(fragmentHashers[fragment.Key].Hash, HashId.ID_TYPE.PLAIN));
                }

                outer.Return = result;
            } finally {
                foreach (var stream in fragmentStreams)
                    stream.Close();

                // Runs after the hashes have been read into the result when the block succeeded.
                foreach (var hasher in fragmentHashers.Values)
                    hasher.Clear();
            }
        }
    }
}
