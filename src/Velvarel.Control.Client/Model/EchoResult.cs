using System.Net;
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// The public end point cloud control sees a request come from.
    /// </summary>
    [ModelSerializable]
    public class EchoResult
    {
        /// <summary>
        /// Omitted from the wire when null, so it reads back as null.
        /// </summary>
        public IPEndPoint EndPoint { get; set; }
    }
}
