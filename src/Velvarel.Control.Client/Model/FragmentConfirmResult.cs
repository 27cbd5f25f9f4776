/*
 * Carries one fragment's identity, given by legacy overlay ID, numeric block ID and new block IDs
 * plus a fragment number, together with a one-byte instruction that tells whether to delete, store
 * or tentatively store it.
 */
using Velvarel.Core;
using Velvarel.Core.Serialization;
using System.Collections.Generic;

namespace Velvarel.Control.Client.Model
{
    [ModelSerializable]
    public class FragmentConfirmResult
    {
        public OverlayId LegacyBlockId { get; set; }
        public List<ulong> NewBlockIds { get; set; }
        public ulong BlockId { get; set; }
        public byte FragmentNumber { get; set; }
        public ConfirmInstruction Instruction { get; set; }

        public enum ConfirmInstruction : byte
        {
            Delete = 1,
            Store = 2,
            TentativeStore = 4,
        }
    }
}
