using System;

namespace Velvarel.Core.Synchronization
{
    /// <summary>
    /// An item's metadata or contents could not be retrieved.
    /// </summary>
    public class ItemRetrieveFailedException : Exception
    {
        /// <summary>
        /// The underlying failure stays reachable as InnerException.
        /// </summary>
        public ItemRetrieveFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
