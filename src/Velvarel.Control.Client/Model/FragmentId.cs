/*
 * Names a stored fragment by its content hash, a three-digit fragment number and a block name that
 * is either a 40-hex-digit legacy overlay ID or a decimal block ID. TryParse splits a
 * "hash.NNN.block" name back into these parts. GetFragmentName and the Primary/Secondary
 * properties rebuild the name from either block ID. Equality and hashing use all four fields.
 */
using Velvarel.Core;
using Velvarel.Core.Serialization;
using System;
using System.Text.RegularExpressions;

namespace Velvarel.Control.Client.Model
{
    [ModelSerializable]
    public class FragmentId
    {
        /// <summary>
        /// The three groups are a 40-hex-digit hash, exactly three decimal digits, and then either
        /// 40 hex digits or any run of decimal digits.
        /// </summary>
        private static readonly Regex fragmentIdParser = new Regex(@"^([0-9a-fA-F]{40})\.([0-9]{3})\.([0-9a-fA-F]{40}|[0-9]+)$");
        public const ulong UnsetBlockId = 0;

        public OverlayId LegacyBlockId { get; set; }
        public ulong BlockId { get; set; }
        public byte FragmentNumber { get; set; }
        public HashId Hash { get; set; }

        /// <summary>
        /// The primary name is the numeric block ID, which counts as set whenever it is non-zero.
        /// </summary>
        public bool IsPrimaryNameSet { get { return this.BlockId != UnsetBlockId; } }
        public bool IsSecondaryNameSet { get { return this.LegacyBlockId != OverlayId.MinValue; } }

        public string PrimaryBlockName { get { return Util.ULongToString(this.BlockId); } }
        public string SecondaryBlockName { get { return this.LegacyBlockId.ToString(); } }

        public string PrimaryFragmentName { get { return GetFragmentName(this.PrimaryBlockName); } }
        public string SecondaryFragmentName { get { return GetFragmentName(this.SecondaryBlockName); } }

        public static bool TryParse(string fragmentName, out FragmentId fragmentId)
        {
            fragmentId = null;
            var m = fragmentIdParser.Match(fragmentName);
            if (!m.Success) return false;

            HashId hashId;
            if (!HashId.TryParse(m.Groups[1].Value, out hashId)) return false;

            byte fragmentNumber;
            // The number needs three digits, so "007" gives 7, while "300" matches the pattern but
            // fails here because it is above 255.
            if (!Byte.TryParse(m.Groups[2].Value, out fragmentNumber)) return false;

            ulong blockId = UnsetBlockId;
            OverlayId legacyBlockId = new OverlayId();
            // Any 40-character block part is read as a legacy ID, even if it is all digits.
            // Shorter parts go to UInt64.TryParse, so "12345" becomes BlockId 12345 and the legacy
            // ID keeps its default.
            if (m.Groups[3].Length == 40)
            {
                if (!OverlayId.TryParse(m.Groups[3].Value, out legacyBlockId)) return false;
            }
            else
            {
                if (!UInt64.TryParse(m.Groups[3].Value, out blockId)) return false;
            }

            fragmentId = new FragmentId()
            {
                LegacyBlockId = legacyBlockId,
                BlockId = blockId,
                FragmentNumber = fragmentNumber,
                Hash = hashId
            };

            return true;
        }

        public string GetFragmentName(string blockName)
        {
            // D3 pads the number, so fragment 7 is written as "007", which TryParse accepts.
            return string.Format("{0}.{1}.{2}", this.Hash, this.FragmentNumber.ToString("D3"), blockName);
        }

        public override int GetHashCode()
        {
            return LegacyBlockId.GetHashCode() ^ FragmentNumber ^ Hash.GetHashCode() ^ BlockId.GetHashCode();
        }

        public override bool Equals(object other)
        {
            var left = other as FragmentId;
            if (left == null) return false;
            return (LegacyBlockId == left.LegacyBlockId
                 && BlockId == left.BlockId
                 && FragmentNumber == left.FragmentNumber
                 && Hash == left.Hash);
        }

        public override string ToString()
        {
            // Gives four dot-separated parts with "0" for an unset ID, so this text is not in the
            // form TryParse accepts.
            return string.Format("{0}.{1}.{2}.{3}", this.Hash, this.FragmentNumber.ToString("D3"), this.LegacyBlockId == OverlayId.MinValue ? "0" : this.LegacyBlockId.ToString(), this.BlockId == UnsetBlockId ? "0" : Util.ULongToString(this.BlockId));
        }
    }
}
