using System.Collections.Generic;
using Velvarel.Core.Serialization;

namespace Velvarel.Control.Client.Model
{
    /// <summary>
    /// Client response with available paths to logs.
    /// </summary>
    [ModelSerializable]
    public class CollectLogResponse
    {
        /// <summary>
        /// AuthorizedLogs.
        /// </summary>
        public IDictionary<string, string> AuthorizedLogs { get; set; }
    }
}
