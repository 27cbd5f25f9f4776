/*
 * Holds a server's instruction for uploading one block: the action to take, the block id and
 * format, a commit token, the fragment positions to send and the endpoints to send them to. The
 * two string forms differ only in showing counts versus the listed fragments and targets.
 */
using System.Collections.Generic;
using Velvarel.Core;

namespace Velvarel.Control.Client.Model
{
    public class BlockUploadResponse
    {
        public BlockUploadAction Action { get; set; }
        public ulong BlockId { get; set; }
        public byte Format { get; set; }
        public ulong BlockCommitToken { get; set; }
        public ICollection<byte> FragmentPositions { get; set; }
        public ICollection<FragmentUploadTarget> Targets { get; set; }

        public override string ToString()
        {
            // A null collection is shown as a count of 0 rather than throwing.
            return string.Format("{0} BlockId={1} Commit={2} Fragments={3} Targets={4}", Action, BlockId, BlockCommitToken,
                                 FragmentPositions != null ? FragmentPositions.Count : 0,
                                 Targets != null ? Targets.Count : 0);
        }

        public string ToStringDetailed()
        {
            // Each collection goes to Util.ListToString with a space separator, and a null
            // collection prints as [].
            return string.Format("{0} BlockId={1} Commit={2} Fragments={3} Targets={4}", Action, BlockId, BlockCommitToken,
                                 FragmentPositions != null ? Util.ListToString(FragmentPositions, ' ') : "[]",
                                 Targets != null ? Util.ListToString(Targets, ' ') : "[]");
        }
    }
}
