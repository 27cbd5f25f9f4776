/*
 * Wraps a set of fragment streams in a stream that Reed-Solomon encodes written data or decodes
 * read data. Create picks matrix rows from the dictionary keys, builds a CauchyReedSolomonCodec
 * with the encoding or inverted decoding matrix, and chains it through an AsyncCryptoStream to a
 * FragmentStream. FragmentStream splits or gathers each block strip by strip across the fragment
 * streams, in the order the dictionary enumerates its values. Disposal flushes the final block
 * before releasing the codec.
 */
namespace Velvarel.Control.Client.Encoder {
    using Velvarel.Core.IO;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    internal class ReedSolomonStream : DelegatingStream {
        private readonly CauchyReedSolomonCodec crypto;

        private ReedSolomonStream(AsyncCryptoStream cryptoStream, CauchyReedSolomonCodec codec)
            : base(cryptoStream, true) {
            crypto = codec;
        }

        public static ReedSolomonStream Create(int blockSize, int stripSize, Matrix matrix, IDictionary<int, Stream> streams, ReedSolomonStreamMode mode, bool closeStreams = true) {
            if (streams == null) {
                throw new ArgumentNullException("streams");
            }

            // Decoding inverts a square matrix, so it needs exactly MinFragments streams.
            if (mode == ReedSolomonStreamMode.Decode && streams.Count != matrix.MinFragments) {
                throw new ArgumentException("To decode you must must pass the minimum number of streams (MinFragments)");
            }

            if (mode == ReedSolomonStreamMode.Encode && streams.Count > matrix.MaxFragments) {
                throw new ArgumentException("The maximum number of streams supported during encoding is Matrix.MaxFragments.");
            }

            // Each key selects a matrix row for the stream at the same enumeration position in
            // Values, so keys and values must enumerate in matching order.
            var streamIndices = new List<int>(streams.Keys);
            var encodingMatrix = (mode == ReedSolomonStreamMode.Encode) ? matrix.GetEncodingMatrix(streamIndices) : matrix.GetDecodingMatrix(streamIndices);
            // The codec's fragment count is streams.Count, so one codec block maps to one strip
            // per stream.
            var crypto = new CauchyReedSolomonCodec(blockSize, stripSize, encodingMatrix, matrix.MinFragments, streams.Count);
            // Each nested catch disposes only what was built before a later constructor threw,
            // then rethrows.
            try {
                var stream = new FragmentStream(streams.Values, stripSize, mode, closeStreams);
                try {
                    var cryptoStream = new AsyncCryptoStream(stream, crypto, mode == ReedSolomonStreamMode.Decode ? System.Security.Cryptography.CryptoStreamMode.Read : System.Security.Cryptography.CryptoStreamMode.Write);
                    try {
                        return new ReedSolomonStream(cryptoStream, crypto);
                    }
                    catch {
                        cryptoStream.Dispose();
                        throw;
                    }
                }
                catch {
                    stream.Dispose();
                    throw;
                }
            }
            catch {
                crypto.Dispose();
                throw;
            }
        }

        protected override void Dispose(bool disposing) {
            try {
                if (disposing) {
                    // Writes any partial final block before the codec is disposed. The catch lets
                    // disposal continue when the flush is not supported.
                    try {
                        ((System.Security.Cryptography.CryptoStream)UnderlyingStream).FlushFinalBlock();
                    }
                    catch (NotSupportedException) { }

                    crypto.Dispose();
                }
            }
            finally {
                base.Dispose(disposing);
            }
        }

        private class FragmentStream
            : BaseStream {
            private readonly ICollection<Stream> fragmentStreams;
            private readonly int stripSize;
            private readonly bool closeStreams;

            public FragmentStream(ICollection<Stream> fragmentStreams, int stripSize, ReedSolomonStreamMode mode, bool closeStreams)
                : base(mode == ReedSolomonStreamMode.Decode, mode == ReedSolomonStreamMode.Encode, false) {
                this.fragmentStreams = fragmentStreams;
                this.stripSize = stripSize;
                this.closeStreams = closeStreams;
            }

            public override void Flush() {
                foreach (var item in fragmentStreams) {
                    item.Flush();
                }
            }

            /// <summary>
            /// Reads stripSize bytes from every fragment stream into consecutive strips of the
            /// buffer and returns the total. Apart from the zero check, count is not used; the
            /// buffer must hold one strip per stream.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) {
                if (count == 0) {
                    return 0;
                }

                var i = 0;
                // The index i advances once per stream inside the lambda. With three streams and
                // stripSize 64, the strips land at offset, offset + 64 and offset + 128.
                return fragmentStreams.Sum(stream => stream.ReadAll(buffer, offset + i++ * stripSize, stripSize));
            }

            public override void Write(byte[] buffer, int offset, int count) {
                if (count == 0) {
                    return;
                }

                int index = 0;
                // Sends strip k of the block to the k-th stream. The block must hold one strip per
                // stream.
                foreach (var stream in fragmentStreams) {
                    stream.Write(buffer, offset + index++ * stripSize, stripSize);
                }
            }

            protected override void Dispose(bool disposing) {
                try {
                    // Fragment streams are closed only when the caller asked for it in Create.
                    if (disposing && closeStreams) {
                        foreach (var stream in fragmentStreams) {
                            stream.Close();
                        }
                    }
                }
                finally {
                    base.Dispose(disposing);
                }
            }
        }
    }
}
