namespace Velvarel.Control.Client.Encoder {
    using System;

    internal partial class CauchyReedSolomonCodec {
        /// <summary>
        /// Row r of the bit matrix of element e as a byte: bit j is set when input packet j is XOR'd into output packet r.
        /// </summary>
        private static readonly byte[] BitMatrixRows = CreateBitMatrixRows();

        /// <summary>
        /// One stripe as words: each fragment is GaloisField.Bits packets of wordsPerPacket words.
        /// </summary>
        private ulong[] inputWords;
        private ulong[] outputWords;

        /// <summary>
        /// The XOR of every subset of one input fragment's packets, indexed by the subset's bit mask.
        /// </summary>
        private ulong[] packetSums;

        /// <summary>
        /// Multiplies one stripe by the matrix over GF(2): packet r of output fragment i is the XOR of every packet j of
        /// input fragment c for which bit (r, j) of the bit matrix of element matrix[i, c] is set. Each such XOR is one of
        /// the subset sums of fragment c, computed once per stripe.
        /// </summary>
        private void TransformStripe(byte[] inputBuffer, int inputOffset, byte[] outputBuffer, int outputOffset) {
            if (inputWords == null) {
                inputWords = new ulong[InputBlockSize / 8];
                outputWords = new ulong[OutputBlockSize / 8];
                // Holds one subset sum of wordsPerPacket words per packet mask. Slot 0 is the
                // empty subset and is never written, so it stays zero.
                packetSums = new ulong[GaloisField.Elements * wordsPerPacket];
            }

            Buffer.BlockCopy(inputBuffer, inputOffset, inputWords, 0, InputBlockSize);
            // Output packets build up by XOR over every input fragment c, so they have to start at
            // zero for each stripe.
            Array.Clear(outputWords, 0, outputWords.Length);
            var fragmentWords = stripSize / 8;

            for (var c = 0; c < minFragments; c++) {
                for (var j = 0; j < GaloisField.Bits; j++) {
                    var packet = (c * fragmentWords) + (j * wordsPerPacket);
                    // The masks from 2^j to 2^(j+1) - 1 are the subsets whose highest packet is j.
                    // Each is an already computed smaller mask plus packet j: for j = 1, mask 3 is
                    // mask 1 XOR packet 1.
                    for (var subset = 1 << j; subset < 2 << j; subset++) {
                        var sum = subset * wordsPerPacket;
                        var rest = (subset - (1 << j)) * wordsPerPacket;
                        for (var w = 0; w < wordsPerPacket; w++) {
                            packetSums[sum + w] = packetSums[rest + w] ^ inputWords[packet + w];
                        }
                    }
                }

                for (var i = 0; i < fragmentCount; i++) {
                    var element = matrix[(i * minFragments) + c];
                    // A zero element adds nothing to output fragment i, so all its rows are
                    // skipped.
                    for (var r = 0; element != 0 && r < GaloisField.Bits; r++) {
                        var sum = BitMatrixRows[(element * GaloisField.Bits) + r] * wordsPerPacket;
                        var output = (i * fragmentWords) + (r * wordsPerPacket);
                        // A zero row selects no packets, and its sum would be the zero slot
                        // anyway.
                        for (var w = 0; sum != 0 && w < wordsPerPacket; w++) {
                            outputWords[output + w] ^= packetSums[sum + w];
                        }
                    }
                }
            }

            Buffer.BlockCopy(outputWords, 0, outputBuffer, outputOffset, OutputBlockSize);
        }

        /// <summary>
        /// BitMatrices holds a GaloisField.Bits square matrix for each element, in row order. Bit j
        /// of a row byte is column j, so a row fits only while GaloisField.Bits is at most 8.
        /// </summary>
        private static byte[] CreateBitMatrixRows() {
            var rows = new byte[GaloisField.Elements * GaloisField.Bits];
            for (var row = 0; row < rows.Length; row++) {
                var element = row / GaloisField.Bits;
                for (var j = 0; j < GaloisField.Bits; j++) {
                    if (Matrix.BitMatrices[(element * GaloisField.Elements) + ((row % GaloisField.Bits) * GaloisField.Bits) + j] != 0) {
                        rows[row] |= (byte)(1 << j);
                    }
                }
            }

            return rows;
        }
    }
}
