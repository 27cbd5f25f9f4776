using Velvarel.Core;

namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// The id of a block: a numeric id, or the overlay id of a legacy block. Its name is the folder name of its fragments.
    /// </summary>
    public class BlockId
    {
        public ulong? Id { get; set; }
        public OverlayId? LegacyId { get; set; }

        public string Name
        {
            // The numeric id wins when both are set.
            get { return Id.HasValue ? Util.ULongToString(Id.Value) : LegacyId.ToString(); }
        }

        /// <summary>
        /// A 40-character name is tried as a legacy overlay id first; others must be bare decimal
        /// digits that fit a ulong, at most 18446744073709551615.
        /// </summary>
        public static bool TryParse(string name, out BlockId blockId)
        {
            blockId = null;
            OverlayId legacyId;
            ulong id;
            if (name.Length == 40 && OverlayId.TryParse(name, out legacyId))
            {
                blockId = new BlockId { LegacyId = legacyId };
            }
            else if (ulong.TryParse(name, System.Globalization.NumberStyles.None, null, out id))
            {
                blockId = new BlockId { Id = id };
            }

            return blockId != null;
        }
    }
}
