/*
 * Splits blocks into erasure-coded fragment streams and rebuilds them, with an optional Rijndael
 * encryption layer. EncodeBlock pushes block bytes through an encryptor into a Reed-Solomon
 * encoder that writes the fragment streams. DecodeBlockAsync runs the reverse chain, cutting the
 * output to the real size and hashing it. FragmentBlock and ReassembleBlock do the same without
 * encryption. Encoding removes the dictionary entries for data fragments the block leaves empty,
 * and decoding adds zero streams back at those same indices.
 */
namespace Velvarel.Control.Client.Encoder
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Security.Cryptography;

    using Velvarel.Control.Client.Model;
    using Velvarel.Core;
    using Velvarel.Core.Asynchronous;
    using Velvarel.Core.IO;

    public static class FileBlockCodec
    {
        /// <summary>
        /// Its length is also the unit ReassembleBlock rounds sizes up to; the same array serves
        /// every encrypt and decrypt call.
        /// </summary>
        private static readonly byte[] InitializationVector = new byte[16];

        /// <summary>
        /// Fixed-length source of zero bytes, used in place of the fragments that encoding dropped.
        /// </summary>
        private class ZeroStream : BaseStream
        {
            private readonly int length;
            private long position;

            private ZeroStream(int length)
           : base(true, false, true)
            {
                this.length = length;
                this.position = 0;
            }

            public override long Position
            {
                get
                {
                    return this.position;
                }

                set
                {
                    this.position = value;
                }
            }

            /// <summary>
            /// A non-positive length yields an AsyncNullStream instead, so a zero-size block gets
            /// an empty input.
            /// </summary>
            public static Stream Create(int length)
            {
                if (length > 0)
                {
                    return new ZeroStream(length);
                }

                return new AsyncNullStream();
            }

            /// <summary>
            /// Clamps the request to the bytes left before length, so once position reaches length
            /// it returns 0, which marks end of stream. Example: length 8, position 5, count 10
            /// clears and returns 3 bytes.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                int num = (int)Math.Min(count, this.length - this.position);
                Array.Clear(buffer, offset, num);
                this.position += num;
                return num;
            }

            public override void Flush()
            {
            }
        }

        /// <summary>
        /// Copy method that sends every chunk through one caller-supplied buffer, so
        /// FragmentBlock's copy uses the buffer its caller passed in.
        /// </summary>
        private class CopyMethodWithBuffer : IAsyncCopyMethod
        {
            private readonly byte[] buffer;

            public CopyMethodWithBuffer(byte[] buffer)
            {
                this.buffer = buffer;
            }

            public IEnumerator<IAsyncResult> Run(Async<long> methodRunner, Stream source, Stream destination)
            {
                var segment = new ArraySegment<byte>(this.buffer);
                return source.CopyToAsync(methodRunner, destination, segment);
            }
        }

        /// <summary>
        /// Format number used by the short EncodeBlock overload; BlockFormat.GetBlockFormat maps it
        /// to fragment counts and sizes.
        /// </summary>
        public static short CurrentBlockFormat
        {
            get { return 2; }
        }

        /// <summary>
        /// Takes the block size from blockStream.Length, so the stream must support Length (be
        /// seekable).
        /// </summary>
        public static int EncodeBlock(byte[] buffer, Stream blockStream, byte[] key, IDictionary<int, Stream> fragmentStreams)
        {
            return EncodeBlock(CurrentBlockFormat, buffer, blockStream, blockStream.Length, key, fragmentStreams);
        }

        public static int EncodeBlock(short format, byte[] buffer, Stream blockStream, long blockSize, byte[] key, IDictionary<int, Stream> fragmentStreams, bool closeStreams = true)
        {
            var blockFormat = BlockFormat.GetBlockFormat(format);
            if (blockFormat == null)
            {
                throw new ArgumentNullException("format");
            }

            if (blockStream == null)
            {
                throw new ArgumentNullException("blockStream");
            }

            if (fragmentStreams == null)
            {
                throw new ArgumentNullException("fragmentStreams");
            }

            // The coding matrix is chosen by MinFragments alone.
            var matrix = Matrix.GetMatrix(blockFormat.MinFragments);
            if (matrix == null)
            {
                throw new ArgumentException("Unsupported block format.");
            }

            if (fragmentStreams.Count < 0 || fragmentStreams.Count > blockFormat.TargetFragments)
            {
                throw new ArgumentOutOfRangeException("fragmentNumber");
            }

            // Removes entries for data fragments past those this block's size fills, so they are
            // neither written nor kept; decoding later recreates them as zeros.
            OmitNullFragments(blockFormat, (uint)blockSize, fragmentStreams);

            int totalBytesRead = 0;
            // Writes run from blockStream into the encryptor, then the Reed-Solomon encoder, then
            // the fragment streams; disposal goes innermost first, so the encryption stream closes
            // before the encoder it feeds.
            using (var aes256 = GetAES256(blockSize))
            {
                using (var reedSolomonStream = ReedSolomonStream.Create((int)blockFormat.MaxBlockSize, blockFormat.StripSize, matrix, fragmentStreams, ReedSolomonStreamMode.Encode, closeStreams))
                {
                    using (var encryptor = aes256.CreateEncryptor(key, InitializationVector))
                    {
                        using (var encryptionStream = new AsyncCryptoStream(reedSolomonStream, encryptor, CryptoStreamMode.Write))
                        {
                            // Counts plain bytes read from blockStream, cast to int; zero padding
                            // from the cipher can make the encoded data longer.
                            totalBytesRead = (int)blockStream.CopyTo(encryptionStream, new ArraySegment<byte>(buffer), int.MaxValue);
                        }
                    }
                }
            }

            return totalBytesRead;
        }

        /// <summary>
        /// Blocking wrapper that runs DecodeBlockAsync to completion and returns the validation
        /// hash.
        /// </summary>
        public static byte[] DecodeBlock(short format, int actualSize, byte[] buffer, byte[] key, IDictionary<int, Stream> inputStreams, Stream outputStream)
        {
            return Async<byte[]>.Execute(decodeRunner => DecodeBlockAsync(decodeRunner, format, actualSize, key, inputStreams, outputStream));
        }

        public static IEnumerator<IAsyncResult> DecodeBlockAsync(Async<byte[]> outer, short format, int actualSize, byte[] key, IDictionary<int, Stream> inputStreams,
                                                                 Stream outputStream, IAsyncCopyMethod copyMethod = null)
        {
            var blockFormat = BlockFormat.GetBlockFormat(format);
            if (blockFormat == null)
            {
                throw new ArgumentNullException("format");
            }

	        // actualSize is the real length of the plain block, before cipher padding.
	        if (actualSize > blockFormat.MaxBlockSize)
	        {
	            throw new ArgumentException("actualSize");
	        }

            if (inputStreams == null)
            {
                throw new ArgumentNullException("inputStreams");
            }

            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }

            var matrix = Matrix.GetMatrix(blockFormat.MinFragments);
            if (matrix == null)
            {
                throw new ArgumentException("Unsupported block format.");
            }

            // At most MinFragments streams are taken; any shortfall is filled only at indices from
            // the block's data fragment count upward, by PadNullFragments.
            if (inputStreams.Count > blockFormat.MinFragments)
            {
                var message =
                    string.Format(
                        "too many fragments given for codec: {0} provided, {1} required",
                        inputStreams.Count,
                        blockFormat.MinFragments);

                throw new ArgumentException(message);
            }

            // Padding positions come from actualSize unrounded, unlike ReassembleBlock, which
            // rounds up first.
            int paddedSize = actualSize;
            PadNullFragments(blockFormat, paddedSize, inputStreams);
            // Writes run from the decoded fragments through the decryptor, a TruncateStream
            // limited to actualSize, and the hash stream into outputStream, so the hash sees only
            // what passes that limit.
            using (var hash = BlockHash.CreateValidationHashProvider(actualSize))
            {
                using (var aes256 = GetAES256(actualSize))
                {
                    using (var reedSolomonStream = ReedSolomonStream.Create((int)blockFormat.MaxBlockSize, blockFormat.StripSize, matrix, inputStreams, ReedSolomonStreamMode.Decode, true))
                    {
                        using (var hashStream = new HashStream(outputStream, hash, CryptoStreamMode.Write, 4096))
                        {
                            using (var truncateStream = new TruncateStream(hashStream, false, actualSize, true))
                            {
                                using (var decryptor = aes256.CreateDecryptor(key, InitializationVector))
                                {
                                    using (var decryptionStream = new AsyncCryptoStream(truncateStream, decryptor, CryptoStreamMode.Write))
                                    {
                                        // A supplied copyMethod replaces the default CopyToAsync,
                                        // as in FragmentBlockAsync.
                                        outer.AsyncResult = copyMethod == null ? Async<long>.BeginExecute(result => reedSolomonStream.CopyToAsync(result, decryptionStream), outer, null)
                                                                                     : Async<long>.BeginExecute(result => copyMethod.Run(result, reedSolomonStream, decryptionStream), outer, null);

                                        // Yields so the Async runner resumes this iterator when
                                        // the copy finishes; DequeueAsyncResult then takes that
                                        // result and EndExecute closes out the copy.
                                        yield return outer.AsyncResult;

                                        Async<long>.EndExecute(outer.DequeueAsyncResult());
                                    }
                                }
                            }
                        }
                    }
                }

                // The hash is read only after every stream in the chain has been disposed.
                outer.Return = hash.Hash;
            }
        }

        /// <summary>
        /// Blocking wrapper: the block size is blockStream.Length narrowed to uint, and the byte
        /// count returned is narrowed to int.
        /// </summary>
        public static int FragmentBlock(short format, byte[] buffer, Stream blockStream, IDictionary<int, Stream> fragmentStreams, bool closeStreams = true)
        {
            var copyMethodWithBuffer = new CopyMethodWithBuffer(buffer);

            var number = Async<long>.Execute(x => FragmentBlockAsync(x, format, blockStream, (uint)blockStream.Length, fragmentStreams, copyMethodWithBuffer, closeStreams));

            return (int)number;
        }

        /// <summary>
        /// Writes the block straight into the Reed-Solomon encoder with no encryption; outer.Return
        /// gets the number of bytes copied.
        /// </summary>
        public static IEnumerator<IAsyncResult> FragmentBlockAsync(Async<long> outer, short format, Stream blockStream, uint blockSize, IDictionary<int, Stream> fragmentStreams, IAsyncCopyMethod copyMethod = null, bool closeStreams = true)
        {
            if (blockStream == null)
            {
                throw new ArgumentNullException("blockStream");
            }

            var blockFormat = BlockFormat.GetBlockFormat(format);
            // Also removes the empty data fragment entries, as EncodeBlock does.
            var matrix = ValidateAndGetMatrix(blockFormat, blockSize, fragmentStreams);

            using (var stream = ReedSolomonStream.Create((int)blockFormat.MaxBlockSize, blockFormat.StripSize, matrix, fragmentStreams, ReedSolomonStreamMode.Encode, closeStreams))
            {
                outer.AsyncResult = copyMethod == null ? Async<long>.BeginExecute(result =>
                    blockStream.CopyToAsync(result, stream), outer, null) : Async<long>.BeginExecute(result =>
                    copyMethod.Run(result, blockStream, stream), outer, null);

                yield return outer.AsyncResult;

                outer.Return = Async<long>.EndExecute(outer.DequeueAsyncResult());
            }
        }

        /// <summary>
        /// Unencrypted counterpart of DecodeBlockAsync: it decodes the fragments and copies bytes
        /// to outputStream with no truncation or hash.
        /// </summary>
        public static void ReassembleBlock(short format, int actualSize, byte[] buffer, IDictionary<int, Stream> inputStreams, Stream outputStream)
        {
            var blockFormat = BlockFormat.GetBlockFormat(format);
            if (blockFormat == null)
            {
                throw new ArgumentNullException("format");
            }

	        if (actualSize > blockFormat.MaxBlockSize)
	        {
	            throw new ArgumentException("actualSize");
	        }

            if (inputStreams == null)
            {
                throw new ArgumentNullException("inputStreams");
            }

            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }

            var matrix = Matrix.GetMatrix(blockFormat.MinFragments);
            if (matrix == null)
            {
                throw new ArgumentException("Unsupported block format.");
            }

            if (inputStreams.Count > blockFormat.MinFragments)
            {
                var message =
                    string.Format(
                        "too many fragments given for codec: {0} provided, {1} required",
                        inputStreams.Count,
                        blockFormat.MinFragments);

                throw new ArgumentException(message);
            }

            // Rounds actualSize up to a multiple of the 16-byte InitializationVector length; the
            // outer modulo makes an exact multiple add 0. Example: 100 gives (16 - 4) % 16 = 12,
            // so paddedSize is 112; 96 gives 0.
            int paddingBytes = (InitializationVector.Length - (int)(actualSize % InitializationVector.Length)) % InitializationVector.Length;
            int paddedSize = actualSize + paddingBytes;
            PadNullFragments(blockFormat, paddedSize, inputStreams);

            using (var reedSolomonStream = ReedSolomonStream.Create((int)blockFormat.MaxBlockSize, blockFormat.StripSize, matrix, inputStreams, ReedSolomonStreamMode.Decode, true))
            {
                // Copies at most paddedSize bytes, so the output can run up to paddingBytes past
                // actualSize.
                reedSolomonStream.CopyTo(outputStream, new ArraySegment<byte>(buffer), paddedSize);
            }
        }

        /// <summary>
        /// Shared checks for FragmentBlockAsync; it also removes entries from fragmentStreams.
        /// </summary>
        internal static Matrix ValidateAndGetMatrix(BlockFormat blockFormat, uint blockSize, IDictionary<int, Stream> fragmentStreams)
        {
            if (blockFormat == null)
            {
                throw new ArgumentNullException("blockFormat");
            }

            if (fragmentStreams == null)
            {
                throw new ArgumentNullException("fragmentStreams");
            }

            var matrix = Matrix.GetMatrix(blockFormat.MinFragments);
            if (matrix == null)
            {
                throw new ArgumentException("Unsupported block format.");
            }

            if (fragmentStreams.Count
                < 0 || fragmentStreams.Count > blockFormat.TargetFragments)
            {
                throw new ArgumentOutOfRangeException("fragmentStreams");
            }

            OmitNullFragments(blockFormat, blockSize, fragmentStreams);
            return matrix;
        }

        /// <summary>
        /// Zero padding fills the final partial cipher block, and the decode path drops those bytes
        /// through its TruncateStream. If setting the padding throws, the algorithm is disposed and
        /// the exception rethrown.
        /// </summary>
        private static SymmetricAlgorithm GetAES256(long size)
        {
            SymmetricAlgorithm aes256 = CryptoUtil.CreateRijndael(size);

            try
            {
                aes256.Padding = PaddingMode.Zeros;
                return aes256;
            }
            catch
            {
                aes256.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Adds zero streams at absent indices, starting past the block's data fragments, until
        /// MinFragments entries exist or the indices run out. Example: MinFragments 6, a size
        /// needing 4 data fragments, inputs at 0 to 3, adds 4 and 5. Each is StripSize long, or
        /// empty for a zero-size block.
        /// </summary>
        private static void PadNullFragments(BlockFormat format, int blockSize, IDictionary<int, Stream> inputStreams)
        {
            int missingFragments = format.MinFragments - inputStreams.Count;
            if (missingFragments > 0)
            {
                int nullFragStart = (int)format.CountDataFragments((uint)blockSize);
                int nullFragSize = blockSize > 0 ? format.StripSize : 0;
                for (int i = nullFragStart; i < format.MinFragments && missingFragments > 0; ++i)
                {
                    if (!inputStreams.ContainsKey(i))
                    {
                        inputStreams.Add(i, ZeroStream.Create(nullFragSize));
                        --missingFragments;
                    }
                }
            }
        }

        /// <summary>
        /// Drops indices from the data fragment count up to MinFragments - 1, the positions holding
        /// no block data; entries at MinFragments and above stay. Remove just returns false for an
        /// absent key.
        /// </summary>
        private static void OmitNullFragments(BlockFormat format, uint blockSize, IDictionary<int, Stream> fragmentStreams)
        {
            var dataFragmentSize = format.CountDataFragments(blockSize);
            for (uint i = dataFragmentSize; i < format.MinFragments; ++i)
            {
                fragmentStreams.Remove((int)i);
            }
        }
    }
}
