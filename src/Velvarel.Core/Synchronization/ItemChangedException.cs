using System;

namespace Velvarel.Core.Synchronization
{
    /// <summary>
    /// The item changed (or went missing) since its change was detected.
    /// </summary>
    public class ItemChangedException : Exception
    {
        /// <summary>
        /// Takes only a message, so no inner exception is carried.
        /// </summary>
        public ItemChangedException(string message)
            : base(message)
        {
        }
    }
}
