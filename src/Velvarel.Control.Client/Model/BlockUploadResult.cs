/*
 * Carries the outcome of a block upload: the commit token, per-fragment results keyed by byte,
 * per-target results keyed by int, the transfer reason and byte counts split into used and
 * unnecessary.
 */
using System.Collections.Generic;

namespace Velvarel.Control.Client.Model
{
    public class BlockUploadResult
    {
        public ulong BlockCommitToken { get; set; }
        public IDictionary<byte, FragmentUploadResult> FragmentsUploaded { get; set; }
        public IDictionary<int, UploadTargetResult> TargetResults { get; set; }
        public TransferReason Reason { get; set; }
        public long BytesTransferredAndUsed { get; set; }
        public long BytesTransferredUnnecessarily { get; set; }
    }
}
