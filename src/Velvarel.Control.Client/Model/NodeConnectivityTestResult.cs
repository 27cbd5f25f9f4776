using Velvarel.Core;
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// The outcome of cloud control reaching a node (or an end point) from outside.
    /// </summary>
    [ModelSerializable]
    public class NodeConnectivityTestResult
    {
        /// <summary>
        /// Sent on the wire as a 16-bit integer, not the enum's int.
        /// </summary>
        public NodeTestResult TestResult { get; set; }

        public OverlayId NodeId { get; set; }
    }
}
