namespace Velvarel.Node.Api
{
    using System;

    /// <summary>
    /// The node could not connect to cloud control.
    /// </summary>
    public class CloudConnectionException : Exception
    {
        /// <summary>
        /// innerException may be null. Node passes null when no client was returned.
        /// </summary>
        public CloudConnectionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
