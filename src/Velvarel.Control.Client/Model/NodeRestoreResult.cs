using Velvarel.Core;
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// The new secret key of a restored node.
    /// </summary>
    [ModelSerializable]
    public class NodeRestoreResult
    {
        /// <summary>
        /// Sole field on the wire, id 1, always written.
        /// </summary>
        public OverlayId SecretKey { get; set; }
    }
}
