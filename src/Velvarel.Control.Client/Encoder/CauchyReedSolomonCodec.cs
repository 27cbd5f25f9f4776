namespace Velvarel.Control.Client.Encoder {
    using System;
    using System.Security.Cryptography;

    /// <summary>
    /// A Cauchy Reed-Solomon codec
    /// </summary>
    internal partial class CauchyReedSolomonCodec : ICryptoTransform {
        /// <summary>
        /// The number of fragments required to decode the data correctly.
        /// </summary>
        private readonly int minFragments;

        /// <summary>
        /// The number of fragments generated during encoding, MinFragments or greater. The maximum number of fragments is 256.
        /// </summary>
        private readonly int fragmentCount;

        /// <summary>
        /// The number of bytes for a single fragment. Must be a multiple of Word.Size.
        /// </summary>
        private readonly int stripSize;

        /// <summary>
        /// The matrix used for encoding. See GetEncodingMatrix(). For decoding, a matrix is generated at once.
        /// </summary>
        private readonly byte[] matrix;

        /// <summary>
        /// The number of break each fragment into per block. This allows breaking each matrix multiplication into a number of small bit matrix multiplications.
        /// </summary>
        private readonly int wordsPerPacket;

        /// <summary>
        /// Did we get disposed?
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Cauchy Reed-Solomon codec for encoding and decoding
        /// </summary>
        /// <param name="blockSize">The number of bytes in a block; must be a multiple of minFragments * stripSize.</param>
        /// <param name="stripSize">The number of bytes in a fragment. Must be a multiple of Word.Size / 8 * 8.</param>
        /// <param name="matrix">A byte array representing a matrix used for encoding the data. Use matrix.GetEncodingMatrix() on the host to set.</param>
        /// <param name="minFragments">The minimum number of fragments to receive in order to decode correctly. This is the number of fragements in the decoding matrix.</param>
        /// <param name="fragmentCount">The number of fragments encoded. This is the number of fragments in the encoding matrix, and must be greater than or equal to minFragements.</param>
        public CauchyReedSolomonCodec(long blockSize, int stripSize, byte[] matrix, int minFragments, int fragmentCount) {
            // UGH! Validate
            if (matrix == null) {
                // Checks run before any field is set, so a bad argument leaves no half-built
                // codec.
                throw new ArgumentNullException();
            }

            if (minFragments < 1) {
                throw new ArgumentOutOfRangeException("minFragments");
            }

            // Both modes pass the fragment stream count here. When decoding, that count equals
            // minFragments because the decoding matrix is square.
            if (fragmentCount < 1 || fragmentCount > 256) {
                throw new ArgumentOutOfRangeException("fragmentCount", "Invalid fragmentCount. The number of fragments encoded/decoded must be less than or equal to 256");
            }

            // The matrix is row-major, with fragmentCount rows of minFragments bytes. For example,
            // 192 × 64 = 12288 bytes when encoding to 192 fragments, or 64 × 64 = 4096 bytes for a
            // decoding matrix.
            if (matrix.Length != fragmentCount * minFragments) {
                throw new ArgumentOutOfRangeException("matrix", "Invalid matrix. The matrix must have fragmentCount rows and minFragments columns.");
            }

            // stripSize is in bytes and must split into whole 64-byte groups. For example, 1024
            // passes and 1000 is rejected.
            if (stripSize <= 0 || stripSize % 64 != 0) {
                throw new ArgumentOutOfRangeException("stripSize", "Invalid strip size. The strip size must be a multiple of the (machine word * 8) bits");
            }

            // For example, with stripSize 1024 and 64 fragments, the block size must be a multiple
            // of 65536.
            if (blockSize <= 0 || blockSize % (stripSize * minFragments) != 0) {
                throw new ArgumentOutOfRangeException("blockSize", "Invalid block size. The block size must be a multiple of the (stripSize * minFragments)");
            }

            this.stripSize = stripSize;
            this.minFragments = minFragments;
            this.fragmentCount = fragmentCount;
            this.matrix = matrix;
            // This is stripSize / 64, for example 16 words for a 1024-byte strip. The division is
            // exact because of the modulo-64 check above.
            wordsPerPacket = this.stripSize / 8 / 8; // in bits, then bytes, then in "words"

            // Input is one strip per data fragment and output is one strip per generated fragment.
            // For example, 64 × 1024 = 65536 bytes in and 192 × 1024 = 196608 bytes out.
            InputBlockSize = this.minFragments * this.stripSize;
            OutputBlockSize = this.fragmentCount * this.stripSize;
        }

        /// <summary>
        /// Have to implement this since ICryptoTransform inherits from IDisposible.
        /// </summary>
        public void Dispose() {
            // Only a flag is set; later transform calls throw ObjectDisposedException. Calling
            // Dispose again does nothing more.
            disposed = true;
        }

        #region Encode/Decode
        /// <summary>
        /// The size of the input block, (MinFragments * StripSize).
        /// </summary>
        public int InputBlockSize { get; private set; }

        /// <summary>
        /// The size of the output block, (FragmentCount * StripSize).
        /// </summary>
        public int OutputBlockSize { get; private set; }

        /// <summary>
        /// Attempts to transform n fragments of 'stripSize'. The length of inputCount must be exactly InputBlockSize.
        /// </summary>
        /// <param name="inputBuffer">Input buffer to consume.</param>
        /// <param name="inputOffset">The offset to start consuming from.</param>
        /// <param name="inputCount">The number of bytes to read from the buffer. Exactly InputBlockSize bytes must be available.</param>
        /// <param name="outputBuffer">The output buffer.</param>
        /// <param name="outputOffset">offset to write to in the output buffer</param>
        /// <returns>Returns OutputBlockSize bytes for a successful transform, or 0 if the operation fails.</returns>
        public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset) {
            ThrowIfDisposed();

            if (inputBuffer == null || outputBuffer == null) {
                throw new ArgumentNullException();
            }

            // Exactly one block is taken per call. Shorter input has to go through
            // TransformFinalBlock.
            if (inputOffset < 0 || outputOffset < 0 || inputCount <= 0 || inputCount != InputBlockSize || inputCount + inputOffset > inputBuffer.Length || OutputBlockSize + outputOffset > outputBuffer.Length) {
                throw new ArgumentOutOfRangeException();
            }

            // Clear array
            Array.Clear(outputBuffer, outputOffset, OutputBlockSize);

            // Transform the stripe.
            TransformStripe(inputBuffer, inputOffset, outputBuffer, outputOffset);
            // Failures surface as exceptions; on success the full OutputBlockSize is reported.
            return OutputBlockSize;
        }
        #endregion

        #region Misc members
        public bool CanReuseTransform {
            get {
                // No state is kept between blocks apart from the disposed flag, so one instance
                // can serve any number of blocks.
                return true;
            }
        }

        public bool CanTransformMultipleBlocks {
            get {
                // With false, CryptoStream hands over one InputBlockSize block per TransformBlock
                // call, which the exact length check relies on.
                return false;
            }
        }

        public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount) {
            ThrowIfDisposed();

            if (inputBuffer == null) {
                throw new ArgumentNullException();
            }

            // Nothing to transform
            if (inputCount == 0) {
                // Empty final input yields no output, so data that is an exact multiple of
                // InputBlockSize gets no extra padded stripe.
                return new byte[] { };
            }

            if (inputOffset < 0 || inputCount > InputBlockSize || inputCount + inputOffset > inputBuffer.Length) {
                throw new ArgumentOutOfRangeException();
            }

            // New arrays start zeroed. A short final block is therefore padded with zeros up to
            // InputBlockSize, and the output needs no clearing. For example, 1000 input bytes
            // still produce all OutputBlockSize bytes.
            var input = new byte[InputBlockSize];
            var output = new byte[OutputBlockSize];

            Buffer.BlockCopy(inputBuffer, inputOffset, input, 0, inputCount);

            // Transform the final stripe.
            TransformStripe(input, 0, output, 0);
            return output;
        }

        private void ThrowIfDisposed() {
            if (disposed) {
                throw new ObjectDisposedException(GetType().FullName);
            }
        }
        #endregion
    }
}
