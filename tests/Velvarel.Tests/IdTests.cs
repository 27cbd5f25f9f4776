/*
 * Checks text parsing and formatting of OverlayId and HashId: a 40-hex-digit string must
 * round-trip, and null, empty, short, long or non-hex text must be rejected.
 */
using Velvarel.Core;
using Xunit;

namespace Velvarel.Tests
{
    public class IdTests
    {
        /// <summary>
        /// 40 hex digits in uppercase, the form that ToString must give back.
        /// </summary>
        private const string Text = "00112233445566778899AABBCCDDEEFF01234567";

        [Fact]
        public void OverlayIdParsesAndFormats()
        {
            OverlayId id;
            // Parsing the lowercase form and getting uppercase back shows that parsing ignores
            // case and that formatting uses uppercase.
            Assert.True(OverlayId.TryParse(Text.ToLowerInvariant(), out id));
            Assert.Equal(Text, id.ToString());
            Assert.Equal(id, new OverlayId(Text));
        }

        /// <summary>
        /// Cases: null, empty, 4 digits, 40 characters ending in the non-hex 'Z', and 41 digits.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("0011")]
        [InlineData("00112233445566778899AABBCCDDEEFF0123456Z")]
        [InlineData("00112233445566778899AABBCCDDEEFF012345678")]
        public void OverlayIdRejectsBadText(string text)
        {
            OverlayId id;
            Assert.False(OverlayId.TryParse(text, out id));
            // A failed TryParse leaves MinValue in the out value, and the constructor throws for
            // the same text.
            Assert.Equal(OverlayId.MinValue, id);
            Assert.ThrowsAny<System.Exception>(() => new OverlayId(text));
        }

        [Fact]
        public void OverlayIdMinValueIsDefaultAndRandomDiffers()
        {
            // MinValue formats as 40 zeros and equals default(OverlayId).
            Assert.Equal(new string('0', 40), OverlayId.MinValue.ToString());
            Assert.True(default(OverlayId) == OverlayId.MinValue);
            Assert.True(OverlayId.Random() != OverlayId.Random());
            Assert.NotEqual(OverlayId.MinValue, OverlayId.Random());
        }

        [Fact]
        public void HashIdParsesAndFormats()
        {
            HashId hash;
            Assert.True(HashId.TryParse(Text, out hash));
            Assert.Equal(Text, hash.ToString());
            Assert.Equal(hash, new HashId(hash.GetBytes(), HashId.ID_TYPE.PLAIN));

            // The hash bytes are copied at offset 5 of a 25-byte buffer, and the offset
            // constructor must read the same value back from there.
            var padded = new byte[25];
            hash.GetBytes().CopyTo(padded, 5);
            Assert.Equal(hash, new HashId(padded, 5));
        }

        /// <summary>
        /// Cases: null, non-hex text, and 38 digits, two fewer than needed.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("xyz")]
        [InlineData("00112233445566778899AABBCCDDEEFF012345")]
        public void HashIdRejectsBadText(string text)
        {
            HashId hash;
            Assert.False(HashId.TryParse(text, out hash));
        }
    }
}
