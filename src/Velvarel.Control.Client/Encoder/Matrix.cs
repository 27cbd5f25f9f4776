namespace Velvarel.Control.Client.Encoder {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Galois Field matrix manipulation methods, based on MDADM's RAID6 implementation. The matrix starts out in Vandermonde form... which is then used to generate a matrix which is MaxFragments X MinFragments wide, and the first rows MinFragments wide is the Identity matrix, which is full rank. Further rows are added to this matrix to generate parity chunks per the design of RS codes. This version uses a Cauchy matrix T which is constructed as follows:
    /// 
    ///     T = | I | b(c^(j+n)) |
    /// 
    /// Where b(x) denotes the bit extension of x, and c^(j+n) denotes the symbol-based Cauchy matrix:
    /// 
    ///     c^(j+n) = 1 / (x(j+n) + yi)
    /// 
    /// Where x and y are vectors, and i and j range over the matrix dimensions. From this, T is a matrix with N * W rows and K * W columns. We select our vectors such that:
    /// 
    ///     X = [0, 1, ..., K - 1]
    ///     Y = [K, K + 1, ..., K + N - 1]
    ///     
    /// Such that X and Y have no elements in common. This guarantees the construction of a Cauchy matrix in GF rather than just GF elements... magic!
    /// 
    /// The top section of T is the identity matrix:
    /// 
    ///        | 1 0 0 ... 0 |
    ///    I = | 0 1 0 ... 0 |
    ///        | ...         |
    ///        | 0 0 0 ... 1 |
    /// 
    /// The bottom rows of the matrix are called the bit-extension of the Cauchy matrix, which is composed of all combinations of elements in X and Y for the vectors x and y, and is a bijective mapping of each element in GF(2^w) to a square matrix of w X w dimension.Each bit represents a position in the input bit stream... the position of the bit indicates to which bits in the encoded output stream it should be xor’d to produce the XOR representation of the multiplication.
    /// 
    /// For data, we can calculate the parity bytes via a matrix multiplication on R = D * T. After data is encoded into R, the fragments can be recovered from any K (MinFragments) fragments.The selection of the encoding vectors guarantees that the encoding matrix in Cauchy form, and ensures that all square submatrices are non-singular(is invertible).To recover the source symbols, the receiver needs to generate a new matrix of K X K dimension by selecting the K rows of the encoding matrix corresponding to the received symbols.This matrix is then inverted, which allows the decode step to be performed the same way the encode step is done.
    /// </summary>
    internal class Matrix {
        /// <summary>
        /// Rows of the encoding matrix.
        /// </summary>
        private readonly List<int> matrixRows;

        /// <summary>
        /// The minimum number of rows to decode the matrix.
        /// </summary>
        private readonly int minFragments;

        /// <summary>
        /// The maximum number of rows to allow decoding for the matrix.
        /// </summary>
        private readonly int maxFragments;

        /// <summary>
        /// Stores the Cauchy Reed-Solomon encoding matrix.
        /// </summary>
        internal readonly byte[] EncodingMatrix;

        /// <summary>
        /// A byte array representing an 8 * 8 matrix of the GF(2) elements.
        /// </summary>
        internal static readonly byte[] BitMatrices = CreateFieldBitMatrices();

        /// <summary>
        /// Defines the matrix used to generate encoding and decoding magtrices.
        /// </summary>
        private static readonly Matrix[] Matrices = { new Matrix(64, 192) };

        /// <summary>
        /// Initializes a new instance of the <see cref="Matrix" /> class.
        /// </summary>
        /// <param name="minFragments">The minimum Fragments.</param>
        /// <param name="maxFragments">The maximum Fragments.</param>
        internal Matrix(int minFragments, int maxFragments) {
            this.minFragments = minFragments;
            this.maxFragments = maxFragments;
            // For the shared 64/192 instance this is 192 × 64 bytes: rows 0..63 are the identity
            // and rows 64..191 hold the Cauchy part.
            EncodingMatrix = CreateCauchyReedSolomonMatrix(maxFragments, minFragments);
            // These are the row indices 0..maxFragments-1 in order. GetRows hands out copies, so
            // callers cannot alter this list.
            matrixRows = Enumerable.Range(0, maxFragments).ToList();
        }

        /// <summary>
        /// Gets the minimum Fragments.
        /// </summary>
        /// <value>The minimum Fragments.</value>
        public int MinFragments { get { return minFragments; } }

        /// <summary>
        /// Gets the maximum Fragments.
        /// </summary>
        /// <value>The maximum Fragments.</value>
        public int MaxFragments { get { return maxFragments; } }

        /// <summary>
        /// Gets the matrix.
        /// </summary>
        /// <param name="minFragments">The Fragments.</param>
        /// <returns></returns>
        public static Matrix GetMatrix(int minFragments) {
            // Only 64 data fragments are supported; any other count returns null, which callers
            // must check.
            if (minFragments == 64) {
                return Matrices[0];
            }

            return null;
        }

        /// <summary>
        /// Gets the rows.
        /// </summary>
        /// <returns></returns>
        public List<int> GetRows() {
            return matrixRows.GetRange(0, maxFragments);
        }

        /// <summary>
        /// Gets the rows.
        /// </summary>
        /// <param name="count">The count.</param>
        /// <returns></returns>
        public List<int> GetRows(int count) {
            // These are the first count indices, for example 0..63 for count 64, which are the
            // identity rows. GetRange throws if count exceeds maxFragments.
            return matrixRows.GetRange(0, count);
        }

        /// <summary>
        /// Gets the different rows.
        /// </summary>
        /// <param name="rows">The rows.</param>
        /// <param name="rowCount">The row count.</param>
        /// <returns></returns>
        public IList<int> GetDifferentRows(IList<int> rows, int rowCount) {
            // Duplicates in rows collapse here.
            var setRows = new HashSet<int>();

            // Set it up
            foreach (var row in rows) {
                setRows.Add(row);
            }

            var reverseRows = new List<int>(rowCount);

            // Find rows not involved in the matrix, these are used in the decoding matrix.
            for (int i = 0; i < maxFragments && reverseRows.Count < rowCount; i++) {
                // The scan is ascending, so the lowest free indices come first. For example, rows
                // {0, 2} with rowCount 2 gives [1, 3]. Fewer than rowCount come back when the
                // matrix runs out of rows.
                if (!setRows.Contains(i)) {
                    reverseRows.Add(i);
                }
            }

            return reverseRows;
        }

        /// <summary>
        /// Gets the encoding matrix.
        /// </summary>
        /// <param name="matrixRowsUsed">The matrix rows used.</param>
        /// <returns></returns>
        public byte[] GetEncodingMatrix(IList<int> matrixRowsUsed) {
            // There is one minFragments-wide row per entry, in the caller's order, and that order
            // decides which strip each row produces. A repeated index copies the same row twice.
            // An index at or past maxFragments makes Array.Copy throw.
            var encodingMatrix = new byte[matrixRowsUsed.Count * minFragments];

            for (int i = 0; i < matrixRowsUsed.Count; i++) {
                var row = matrixRowsUsed[i];
                Array.Copy(EncodingMatrix, row * minFragments, encodingMatrix, i * minFragments, minFragments);
            }

            return encodingMatrix;
        }

        /// <summary>
        /// Gets the decoding matrix.
        /// </summary>
        /// <param name="matrixRowsUsed">The matrix rows used.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentException">The Reed Solomon encoding matrix is not invertable. Rows might be duplicated</exception>
        public byte[] GetDecodingMatrix(IList<int> matrixRowsUsed) {
            // At least minFragments rows are needed, and Invert reads only the first minFragments
            // × minFragments bytes. Picking rows 0..minFragments-1 in order gives the identity,
            // whose inverse is the identity.
            byte[] encodingMatrix = GetEncodingMatrix(matrixRowsUsed);
            byte[] decodingMatrix = Invert(encodingMatrix, minFragments);

            // null means some column had no usable pivot: the selected rows are linearly
            // dependent, typically because an index repeats.
            if (decodingMatrix == null) {
                throw new ArgumentException("The Reed Solomon encoding matrix is not invertable. Rows might be duplicated");
            }

            return decodingMatrix;
        }

        #region Private Static Methods

        /// <summary>
        /// A quick way to multiply matrices, the c2 (columns of the second matrix) is assumed to be the number of elements in each row (since it's treated like a vector).
        /// 
        /// Note: No special error checking is done, so if c1 does not equal r2 nonsense may be returned...
        /// </summary>
        /// <param name="matrix1">Matrix 1.</param>
        /// <param name="rows1">The number of rows in the first matrix as an integer.</param>
        /// <param name="columns1">The number of columns (x8) in the first matrix as an integer.</param>
        /// <param name="matrix2">Matrix 2.</param>
        /// <param name="rows2">The number of rows in the second matrix as an integer.</param>
        /// <param name="columns2">The number of columns (x8) in the second matrix as an integer.</param>
        /// <returns>The product of the multiplication of the two matrices.</returns>
        internal static byte[] Multiply(byte[] matrix1, int rows1, int columns1, byte[] matrix2, int rows2, int columns2) {
            // The result is row-major, rows1 × columns2. matrix1 is indexed with r2 as its column,
            // so columns1 must equal rows2.
            var result = new byte[rows1 * columns2];

            for (int r1 = 0; r1 < rows1; r1++) {
                for (int c2 = 0; c2 < columns2; c2++) {
                    for (int r2 = 0; r2 < rows2; r2++) {
                        // The sum is XOR, so accumulating into the zero-initialised result needs
                        // no carry or modulo.
                        result[(r1 * columns2) + c2] = GaloisField.Add(result[(r1 * columns2) + c2], GaloisField.Multiply(matrix1[(r1 * columns1) + r2], matrix2[(r2 * columns2) + c2]));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Inverts a matrix through Guass-Jordan elimination. It is done over the GF using the xor and multiply functions...
        /// </summary>
        /// <param name="matrixToInvert">Reference to a matrix to invert.</param>
        /// <param name="rows">The matrix to invert is square... so the rows input is its row and column count.</param>
        /// <returns>The inverted matrix.</returns>
        internal static byte[] Invert(byte[] matrixToInvert, int rows) {
            var columns = rows;
            byte temp;

            // Work happens on a copy, so the caller's matrix is left unchanged. inverseMatrix
            // starts as the identity and receives every row operation applied to pmat.
            var pmat = new byte[rows * columns];

            Array.Copy(matrixToInvert, 0, pmat, 0, rows * columns);
            var inverseMatrix = new byte[rows * columns];

            for (int r1 = 0; r1 < rows; r1++) {
                for (int r2 = 0; r2 < columns; r2++) {
                    if (r1 == r2) {
                        inverseMatrix[(r1 * columns) + r2] = 1;
                    }
                }
            }

            // Recover diagonal elements
            for (int r1 = 0; r1 < rows; r1++) {
                // A zero pivot is replaced by swapping in the first lower row with a non-zero
                // entry in this column. Rows above are already settled.
                if (pmat[(r1 * columns) + r1] == 0) {
                    int r2 = r1 + 1;

                    while (r2 < rows && pmat[(r2 * columns) + r1] == 0) {
                        r2++;
                    }

                    // No row at or below r1 has a non-zero entry in this column, so the matrix is
                    // singular.
                    if (r2 == rows) {
                        // Matrix can't be inverted... this is recoverable
                        return null;
                    }

                    // Swap rows (up and down)
                    for (int c = 0; c < columns; c++) {
                        temp = pmat[(r1 * columns) + c];
                        pmat[(r1 * columns) + c] = pmat[(r2 * columns) + c];
                        pmat[(r2 * columns) + c] = temp;

                        temp = inverseMatrix[(r1 * columns) + c];
                        inverseMatrix[(r1 * columns) + c] = inverseMatrix[(r2 * columns) + c];
                        inverseMatrix[(r2 * columns) + c] = temp;
                    }
                }

                // Diagonal elements are all non-zero... so we are guaranteed to have the inverse
                temp = pmat[(r1 * columns) + r1];

                // Row reduction
                if (temp != 1) {
                    // Scaling the row by the pivot's inverse turns the diagonal entry into 1.
                    temp = GaloisField.Divide(1, temp);

                    for (int c = 0; c < rows; c++) {
                        pmat[(r1 * columns) + c] = GaloisField.Multiply(temp, pmat[(r1 * columns) + c]);
                        inverseMatrix[(r1 * columns) + c] = GaloisField.Multiply(temp, inverseMatrix[(r1 * columns) + c]);
                    }
                }

                // Column reduction
                for (int c = r1 + 1; c < columns; c++) {
                    // Here c is a row index below the pivot. Adding temp times the pivot row
                    // clears the entry, since temp + temp = 0 in this field.
                    temp = pmat[(c * columns) + r1];

                    if (temp != 0) {
                        // For all other columns... multiply each row by the first non-zero element and add it to that row.
                        for (int r2 = 0; r2 < columns; r2++) {
                            pmat[(c * columns) + r2] = GaloisField.Add(pmat[(c * columns) + r2], GaloisField.Multiply(temp, pmat[(r1 * columns) + r2]));
                            inverseMatrix[(c * columns) + r2] = GaloisField.Add(inverseMatrix[(c * columns) + r2], GaloisField.Multiply(temp, inverseMatrix[(r1 * columns) + r2]));
                        }
                    }
                }
            }

            // Clean columns to the right of the pivot (diagonal)
            for (int r1 = rows - 1; r1 >= 0; r1--) {
                // Back-substitution runs from the bottom row up. When row r1 is used, its entries
                // to the right were already cleared, so in pmat it is a unit row. Only
                // inverseMatrix needs the row operation; pmat just has the one entry zeroed.
                for (int c = 0; c < r1; c++) {
                    temp = pmat[(c * columns) + r1];
                    if (temp != 0) {
                        pmat[(c * columns) + r1] = 0;

                        for (int r2 = 0; r2 < columns; r2++) {
                            inverseMatrix[(c * columns) + r2] = GaloisField.Add(inverseMatrix[(c * columns) + r2], GaloisField.Multiply(temp, inverseMatrix[(r1 * columns) + r2]));
                        }
                    }
                }
            }

            return inverseMatrix;
        }
        #endregion

        /// <summary>
        /// Ugh! Unit testing for galois fields...
        /// </summary>
        /// <param name="title">The title of the matrix</param>
        /// <param name="matrix">A reference to a matrix.</param>
        /// <param name="rows">How many rows we have for this matrix.</param>
        /// <param name="columns">How many columns we have for this matrix.</param>
        internal static void PrintMatrix(string title, byte[] matrix, int rows, int columns) {
            // Prints values row-major, tab-separated, one line per row, after the title.
            Console.WriteLine(title);
            var sb = new StringBuilder();

            for (var r = 0; r < rows; r++) {
                if (r > 0) {
                    sb.Append(Environment.NewLine);
                }

                for (var c = 0; c < columns; c++) {
                    if (c > 0) {
                        sb.Append('\t');
                    }

                    sb.Append(matrix[(r * columns) + c]);
                }
            }

            Console.WriteLine(sb.ToString());
        }

        /// <summary>
        /// Creates an array corresponding to a Cauchy matrix.
        /// </summary>
        /// <param name="rows">The number of rows in the encoding matrix. This represents the maximum number of nodes which is allowed to be read.</param>
        /// <param name="columns">The number of columns in encoding matrix. This is the minimum number of nodes which can be used to decode.</param>
        /// <returns>The encoding matrix (Cauchy matrix).</returns>
        internal static byte[] CreateCauchyReedSolomonMatrix(int rows, int columns) {
            // Recover matrix
            var vectorX = new byte[rows - columns];
            var vectorY = new byte[columns];

            // With 192 rows and 64 columns, X = 0..127 and Y = 128..191. No value repeats, so x
            // XOR y is never zero and the division below is defined. Because element is a byte,
            // this holds only while rows is at most 256.
            byte element = 0;

            for (var i = 0; i < vectorX.Length; i++) {
                vectorX[i] = element++;
            }

            for (var i = 0; i < vectorY.Length; i++) {
                vectorY[i] = element++;
            }

            return CreateCauchyReedSolomonMatrixXY(rows, columns, vectorX, vectorY);
        }

        /// <summary>
        /// Creates an array corresponding to a Cauchy matrix.
        /// </summary>
        /// <param name="rows">The number of rows in the encoding matrix. This represents the maximum number of nodes which is allowed to be read.</param>
        /// <param name="columns">The number of columns in encoding matrix. This is the minimum number of nodes which can be used to decode.</param>
        /// <param name="vectorX">Corresponds to the X vector to be used for encoding.</param>
        /// <param name="vectorY">Corresponds to the Y vector to be used for encoding.</param>
        /// <returns>The encoding matrix (Cauchy matrix).</returns>
        internal static byte[] CreateCauchyReedSolomonMatrixXY(int rows, int columns, byte[] vectorX, byte[] vectorY) {
            var eMatrix = new byte[rows * columns];

            // The initial identity matrix
            for (var i = 0; i < columns; i++) {
                // Rows 0..columns-1 form the identity block.
                eMatrix[(i * columns) + i] = 1;
            }

            // Cauchy matrix part of the encoding matrix
            for (var i = 0; i < vectorX.Length; i++) {
                for (var ii = 0; ii < vectorY.Length; ii++) {
                    var temp = GaloisField.Add(vectorX[i], vectorY[ii]);
                    // Row i + columns, column ii holds 1 / (x_i + y_ii). vectorX.Length must be
                    // rows - columns and vectorY.Length must be columns, or the writes go past the
                    // array.
                    eMatrix[((i + columns) * columns) + ii] = GaloisField.Divide(1, temp);
                }
            }

            return eMatrix;
        }

        /// <summary>
        /// Creates an array corresponding to GF(2) (Galois Field of characteristic 2) matrices. The total size of the returned array is 65536, which is the 8x8 per field element. The data is important because it is used in cauchy reed solomon encoding and decoding. This lookup table looks up multiplication by 2 in GF(2). For example, if we wish to multiply "x" by "2" in GF(2), then we look it up at the following position 2 * 256 + x * 8. This will return the "column" of the element 1 in GF(2) we are tryng to lookup. For example, 2 * 1 = 2 (in GF), which is the same as 0x10 (1 0 0 0, for bits) in GF(2). The next power of 2 is 0x20 (0 1 0 0), because the array returned has x[0] = 1 (if bit 0 in 0x01 is set). This indicates that we can transform the first byte as a bit array into the second byte in our original element by noting that index[] is set on the first bit array's bit 0...
        /// </summary>
        internal static byte[] CreateFieldBitMatrices() {
            var bitMatrix = new byte[GaloisField.Elements][];
            var bitMatrices = new byte[GaloisField.Elements * GaloisField.Elements];

            // First set up the 8 x 8 matrix for each Galois Field element
            for (var index = 0; index < GaloisField.Elements; index++) {
                bitMatrix[index] = new byte[GaloisField.Bits];

                // A BitArray built from one byte lists bit 0, the least significant, first, so
                // bitMatrix[index][k] is bit k of index.
                var bitArray = new BitArray(new[] { (byte)index });
                var bitArrayIndex = 0;
                foreach (bool bit in bitArray) {
                    if (bit) {
                        bitMatrix[index][bitArrayIndex] = 1;
                    }

                    bitArrayIndex++;
                }
            }

            // Now generate the transformation matrix
            for (var index = 0; index < GaloisField.Elements; index++) {
                var origin = (byte)index;

                // Column j of an element's 8 × 8 matrix holds the bits of index · 2^j. The entry
                // at index * 256 + gfBit * 8 + j is bit gfBit of that product, and only the first
                // 64 bytes of each 256-byte slot are written. For index 1 the products are 1, 2, 4
                // … 128, giving the identity. For 0x80 the product at j = 1 is already reduced to
                // 0x1D.
                for (var gfX2PowerJ = 0; gfX2PowerJ < GaloisField.Bits; gfX2PowerJ++) {
                    var bitMatrixInverse = bitMatrix[origin];

                    for (var gfBit = 0; gfBit < GaloisField.Bits; gfBit++) {
                        bitMatrices[(index * GaloisField.Elements) + (gfBit * GaloisField.Bits) + gfX2PowerJ] = bitMatrixInverse[gfBit];
                    }

                    // Next power of 2 in Galois Field
                    origin = GaloisField.Multiply(origin, 2);
                }
            }

            return bitMatrices;
        }
    }
}
