namespace Velvarel.Control.Client.Encoder {
    using System;

    internal partial class CauchyReedSolomonCodec {
        /// <summary>
        /// One stripe as words: each fragment is GaloisField.Bits packets of wordsPerPacket words.
        /// </summary>
        private ulong[] inputWords;
        private ulong[] outputWords;

        /// <summary>
        /// Multiplies one stripe by the matrix over GF(2): packet r of output fragment i is the XOR of every packet j of
        /// input fragment c for which bit (r, j) of the bit matrix of element matrix[i, c] is set.
        /// </summary>
        private void TransformStripe(byte[] inputBuffer, int inputOffset, byte[] outputBuffer, int outputOffset) {
            if (inputWords == null) {
                inputWords = new ulong[InputBlockSize / 8];
                outputWords = new ulong[OutputBlockSize / 8];
            }

            Buffer.BlockCopy(inputBuffer, inputOffset, inputWords, 0, InputBlockSize);
            Array.Clear(outputWords, 0, outputWords.Length);
            var fragmentWords = stripSize / 8;

            for (var i = 0; i < fragmentCount; i++) {
                for (var c = 0; c < minFragments; c++) {
                    var bitMatrix = matrix[(i * minFragments) + c] * GaloisField.Elements;
                    if (bitMatrix == 0) {
                        continue;
                    }

                    for (var r = 0; r < GaloisField.Bits; r++) {
                        var output = (i * fragmentWords) + (r * wordsPerPacket);

                        for (var j = 0; j < GaloisField.Bits; j++) {
                            if (Matrix.BitMatrices[bitMatrix + (r * GaloisField.Bits) + j] == 0) {
                                continue;
                            }

                            var input = (c * fragmentWords) + (j * wordsPerPacket);
                            for (var w = 0; w < wordsPerPacket; w++) {
                                outputWords[output + w] ^= inputWords[input + w];
                            }
                        }
                    }
                }
            }

            Buffer.BlockCopy(outputWords, 0, outputBuffer, outputOffset, OutputBlockSize);
        }
    }
}
