using System;
using System.IO;

namespace Velvarel.Core.IO
{
    /// <summary>
    /// Thrown when a stream operation did not complete within its timeout.
    /// </summary>
    [Serializable]
    public class IOTimeoutException : IOException
    {
        /// <summary>
        /// Derives from IOException, so code that catches I/O failures also catches timeouts.
        /// </summary>
        public IOTimeoutException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
