using System.Collections.Generic;
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Client requests logs collection.
    /// </summary>
    [ModelSerializable]
    public class CollectLogRequest
    {
        /// <summary>
        /// Logs.
        /// </summary>
        public ICollection<string> Logs { get; set; }
    }
}
