namespace Velvarel.Control.Client.Encoder {
    /// <summary>
    /// A Galois Field with integers mod N, the number of bytes in each polynomial is (2 ^ FieldSize)
    /// </summary>
    internal static class GaloisField {
        #region Variables
        public const int Bits = 8;
        public const int Elements = 256;
        /// <summary>
        /// 285 is 0x11D, x^8 + x^4 + x^3 + x^2 + 1. XORing it in clears bit 8 after a doubling
        /// overflows.
        /// </summary>
        private const short IrreduciblePolynomial = 285;

        /// <summary>
        /// The multiplication and division tables for GF
        /// </summary>
        public static readonly byte[] MultiplicationTable = GenerateMultiplicationTable();
        #endregion

        /// <summary>
        /// The sum of `a` and `b`.
        /// </summary>
        /// <param name="a">A number in GF(2^FieldSize).</param>
        /// <param name="b">A number in GF(2^FieldSize).</param>
        /// <returns>The sum of `a` and `b`.</returns>
        public static byte Add(byte a, byte b) {
            // In characteristic 2, addition and subtraction are both XOR, so every value is its
            // own negative.
            return (byte)(a ^ b);
        }

        /// <summary>
        /// The difference of `a` and `b`.
        /// </summary>
        /// <param name="a">A number in GF(2^FieldSize).</param>
        /// <param name="b">A number in GF(2^FieldSize).</param>
        /// <returns>The difference of `a` and `b`.</returns>
        public static byte Subtract(byte a, byte b) {
            return (byte)(a ^ b);
        }

        public static byte Inverse(byte a) {
            // This is the additive inverse, since a + a = 0 in this field.
            return a;
        }

        /// <summary>
        /// The product of `a` and `b`.
        /// </summary>
        /// <param name="a">A number in GF(2^FieldSize).</param>
        /// <param name="b">A number in GF(2^FieldSize).</param>
        /// <returns>The product of `a` and `b`.</returns>
        public static byte Multiply(byte a, byte b) {
            // This reads row a, column b of the 256 × 256 table, matching the x1-outer, x2-inner
            // fill order.
            return MultiplicationTable[(a << 8) | b];
        }

        /// <summary>
        /// The quotient of `a` and `b`.
        /// </summary>
        /// <param name="a">A number in GF(2^FieldSize).</param>
        /// <param name="b">A non-zero number in GF(2^FieldSize).</param>
        /// <returns>The quotient of `a` and `b`.</returns>
        public static byte Divide(byte a, byte b) {
            return Multiply(a, MultiplicativeInverse(b));
        }

        /// <summary>
        /// Looks up the multiplication results in GF by using two 8-bit indices into a single 16-bit lookup table. The return value still must be calculated with the GF alhorithm by shifting the values and xoring with the irreducible polynomial.
        /// </summary>
        private static byte[] GenerateMultiplicationTable() {
            var table = new byte[65536];
            var index = 0;

            for (int x1 = 0; x1 <= byte.MaxValue; x1++) {
                for (int x2 = 0; x2 <= byte.MaxValue; x2++) {
                    table[index++] = ShiftMultiply((byte)x1, (byte)x2);
                }
            }

            return table;
        }

        /// <summary>
        /// Multiply Galois Field elements via shifting and xoring... there are more efficient methods out there, but they require space (this is used to build the lookup table).
        /// 
        /// From Wikipedia (http://en.wikipedia.org/wiki/Finite_field_arithmetic#Multiplication).
        /// </summary>
        private static byte ShiftMultiply(byte a, byte b) {
            short p = 0;
            short leftShiftb = b;

            // This is Horner's rule over b from its high bit. Each round doubles p, reducing on
            // overflow, and adds a when the next bit of b is set. For example, 0x80 × 2 reaches
            // 0x100 on the last doubling, which reduces to 0x1D.
            for (int i = 0; i < Bits; ++i) {
                p <<= 1;

                if ((p & 0x100) > 0) {
                    p ^= IrreduciblePolynomial;
                }

                leftShiftb <<= 1;
                if ((leftShiftb & 0x100) > 0) {
                    p ^= a;
                }
            }

            // p is always below 0x100 here, so the cast drops nothing.
            return (byte)p;
        }

        /// <summary>
        /// Gets inverse of a value. Here we calculate the inverse by multiplying `a` by itself 'n' times. Where 'n' is the field length - 2.
        /// </summary>
        /// <param name="a">A non-zero number to find the multiplicative inverse of.</param>
        /// <returns>The multiplicative inverse of `a`.</returns>
        private static byte MultiplicativeInverse(byte a) {
            byte amult = a;

            // (2^FIELDSIZE - 2) = FIELDSIZE - 1 + FIELDSIZE - 1... we can split it up since multiplication is commutative.
            for (int i = 1; i < (Bits - 1); ++i) {
                // The exponent of a runs 1, 3, 7, 15, 31, 63, 127.
                amult = Multiply(Multiply(amult, amult), a);
            }

            // Squaring gives a^254, and a^254 · a = a^255 = 1 for any non-zero a. Zero maps to
            // zero.
            return Multiply(amult, amult);
        }
    }
}
