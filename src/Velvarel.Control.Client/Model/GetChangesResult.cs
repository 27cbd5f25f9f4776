using Velvarel.Core.Serialization;
using Velvarel.Core.Synchronization;

namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// The batch of cloud changes answering a <see cref="GetChangesParameters"/> request.
    /// </summary>
    [ModelSerializable]
    public class GetChangesResult
    {
        /// <summary>
        /// Sole member; the whole answer is this one batch.
        /// </summary>
        public ChangeBatchOrdered Batch { get; set; }
    }
}
