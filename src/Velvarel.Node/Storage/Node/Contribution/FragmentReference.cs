using System;
using Velvarel.Core;

namespace Velvarel.Storage.Node.Contribution
{
    /// <summary>
    /// A fragment is uniquely identified by the combination of block ID and 1-based
    /// index. The block ID should be interpreted based on the same way it is stored
    /// for blocks elsewhere in Velvarel (Cloud Control/Web UI/file names).
    /// </summary>
    public class FragmentReference
    {
        public OverlayId LegacyBlockId { get; set; }
        public UInt64 BlockId { get; set; }
        public byte FragmentNumber { get; set; }

        /// <summary>
        /// Two references are equal only when legacy block id, block id and fragment number all
        /// match; null or any other type compares unequal.
        /// </summary>
        public override bool Equals(Object other)
        {
            var otherResult = other as FragmentReference;
            if (otherResult == null)
            {
                return false;
            }

            return LegacyBlockId == otherResult.LegacyBlockId && BlockId == otherResult.BlockId && FragmentNumber == otherResult.FragmentNumber;
        }

        public override String ToString()
        {
            // D3 ensures padding of zeros in the fragment numbers
            return String.Format("{0}.{1}", LegacyBlockId.ToString(), FragmentNumber.ToString("D3"));
        }

        /// <summary>
        /// XOR of the same three fields Equals compares, so equal references always hash alike.
        /// </summary>
        public override Int32 GetHashCode()
        {
            return LegacyBlockId.GetHashCode() ^ FragmentNumber.GetHashCode() ^ BlockId.GetHashCode();
        }
    }
}
